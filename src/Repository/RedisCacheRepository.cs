/*
 * Caches objects in Redis under keys prefixed with keyPrefix, alongside Redis lists that track
 * keys for clearing and group removal. One list, named from the prefix plus __all_keys__, records
 * each prefixed key written by SetAsync, and each dependent has a list under the prefix,
 * "dependent:" and its key. ClearAsync and the dependent overload of RemoveAsync walk these lists
 * and delete the keys they name, and GetAllKeysAsync returns the entries with the prefix stripped.
 */
using net.xBei.WebApi.Repository;
using StackExchange.Redis;

using xBei.Redis.Extension;

namespace net.xBei.Repository;


/// <summary>
/// Redis缓存仓库实现
/// </summary>
public class RedisCacheRepository : ICacheRepository
{
    private readonly string keyPrefix;
    public string KeyPrefix => keyPrefix;

    private readonly RedisClient redisClient;

    /// <summary>
    /// Since the prefix is part of the name, repositories with different prefixes keep separate key
    /// lists.
    /// </summary>
    private readonly string allKeysList;

    public RedisCacheRepository(RedisClient redisClient, string keyPrefix = "cache:")
    {
        this.redisClient = redisClient;
        this.keyPrefix = keyPrefix;
        this.allKeysList = keyPrefix + "__all_keys__";
    }

    public async Task SetAsync<T>(string key, T data, int seconds, ICacheRepository.CacheDependent? dependent = null, Boolean fireAndForget = false) where T : class, new()
    {
        var prefixedKey = keyPrefix + key;
        // In fire-and-forget mode the same three steps run in a background task; SetAsync returns
        // at once and errors there never reach the caller.
        if (fireAndForget)
        {
            _ = Task.Run(async () =>
            {
                if (dependent != null)
                {
                    await AddToKeyListAsync(keyPrefix + "dependent:" + dependent.GetKey(), prefixedKey);
                }
                await redisClient.SetValueAsync(prefixedKey, data, seconds);
                await AddToKeyListAsync(allKeysList, prefixedKey); // 记录所有key
            });
        }
        else
        {
            if (dependent != null)
            {
                await AddToKeyListAsync(keyPrefix + "dependent:" + dependent.GetKey(), prefixedKey);
            }
            await redisClient.SetValueAsync(prefixedKey, data, seconds);
            await AddToKeyListAsync(allKeysList, prefixedKey); // 记录所有key
        }

    }

    /// <summary>
    /// Appends the key to a key list once: an earlier entry for it is removed first.
    /// </summary>
    private async Task AddToKeyListAsync(string listKey, string prefixedKey)
    {
        await redisClient.Database.ListRemoveAsync(listKey, prefixedKey);
        await redisClient.EnqueueAsync(listKey, prefixedKey, 0);
    }

    public async Task<T?> GetAsync<T>(string key) where T : class, new()
    {
        var prefixedKey = keyPrefix + key;
        // With the default prefix, key user:1 is read from cache:user:1.
        return await redisClient.GetObjectAsync<T>(prefixedKey);
    }

    public async Task<bool> ExistsAsync(string key)
    {
        var prefixedKey = keyPrefix + key;
        return await redisClient.ExistsAsync(prefixedKey);
    }

    public async Task RemoveAsync(string key)
    {
        var prefixedKey = keyPrefix + key;
        // Only the value is deleted; its entries in the all-keys and dependent lists remain.
        await redisClient.RemoveAsync(prefixedKey);
    }

    public async Task RemoveAsync(ICacheRepository.CacheDependent dependent)
    {
        var depKey = dependent.GetKey();
        var list = redisClient.GetList(keyPrefix + "dependent:" + depKey, 1, Int32.MaxValue);
        foreach (var it in list.Items)
        {
            if (string.IsNullOrWhiteSpace(it))
            {
                continue;
            }
            // List entries are already prefixed, so they are deleted as stored.
            await redisClient.RemoveAsync(it!);
        }
        await redisClient.RemoveAsync(keyPrefix + "dependent:" + depKey);
    }

    public async Task ClearAsync()
    {
        var list = redisClient.GetList(allKeysList, 1, Int32.MaxValue); // 获取所有key
        foreach (var it in list.Items)
        {
            if (string.IsNullOrWhiteSpace(it))
            {
                continue;
            }
            await redisClient.RemoveAsync(it!);
        }
        // Dependent lists are not in the all-keys list and are left in place.
        await redisClient.RemoveAsync(allKeysList);
    }

    public async Task<string[]> GetAllKeysAsync()
    {
        // GetList runs synchronously; Task.FromResult only wraps its result.
        var list = await Task.FromResult(redisClient.GetList(allKeysList, 1, Int32.MaxValue));
        var keys = new List<string>();
        foreach (var it in list.Items)
        {
            var keyStr = it.ToString();
            // With prefix cache: the entry cache:user:1 is returned as user:1.
            if (!string.IsNullOrWhiteSpace(keyStr) && keyStr.StartsWith(keyPrefix))
            {
                keys.Add(keyStr.Substring(keyPrefix.Length));
            }
        }
        return keys.ToArray();
    }

}
