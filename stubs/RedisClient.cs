// Stand-in for the maker's separate Redis package, which is not to be had here: the members the
// library calls, handing on to StackExchange.Redis and a real redis-server.
using System.Text.Json;
using StackExchange.Redis;

namespace xBei.Redis.Extension;

public class RedisClient
{
    private readonly ConnectionMultiplexer connection;

    /// <param name="configuration">A StackExchange.Redis configuration string, e.g. localhost:6379</param>
    public RedisClient(string configuration)
    {
        connection = ConnectionMultiplexer.Connect(configuration);
    }

    public IDatabase Database => connection.GetDatabase();

    public Task<long> IncrementAsync(string key)
    {
        return Database.StringIncrementAsync(key);
    }

    /// <summary>
    /// The stored value, or defaultValue when the key is absent.
    /// </summary>
    public async Task<RedisValue> GetValueAsync(string key, RedisValue defaultValue)
    {
        var value = await Database.StringGetAsync(key);
        return value.IsNull ? defaultValue : value;
    }

    /// <param name="seconds">0 or less: no expiry</param>
    public Task<bool> SetValueAsync(string key, RedisValue value, int seconds)
    {
        return Database.StringSetAsync(key, value, seconds > 0 ? TimeSpan.FromSeconds(seconds) : null);
    }

    public Task<bool> SetValueAsync<T>(string key, T data, int seconds)
    {
        return SetValueAsync(key, (RedisValue)JsonSerializer.Serialize(data), seconds);
    }

    public async Task<T?> GetObjectAsync<T>(string key) where T : class
    {
        var value = await Database.StringGetAsync(key);
        return value.IsNull ? null : JsonSerializer.Deserialize<T>(value.ToString());
    }

    /// <summary>
    /// Appends to the list at key.
    /// </summary>
    public async Task<long> EnqueueAsync(string key, string value, int seconds)
    {
        var length = await Database.ListRightPushAsync(key, value);
        if (seconds > 0)
        {
            await Database.KeyExpireAsync(key, TimeSpan.FromSeconds(seconds));
        }
        return length;
    }

    public Task<bool> ExistsAsync(string key)
    {
        return Database.KeyExistsAsync(key);
    }

    public Task<bool> RemoveAsync(string key)
    {
        return Database.KeyDeleteAsync(key);
    }

    /// <summary>
    /// The list's values on the 1-based page.
    /// </summary>
    public ListPage GetList(string key, int page, int pageSize)
    {
        long start = (long)(page - 1) * pageSize;
        return new ListPage(Database.ListRange(key, start, start + pageSize - 1));
    }

    public record ListPage(RedisValue[] Items);
}
