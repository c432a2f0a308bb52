using System;
using System.Threading.Tasks;

namespace net.xBei.Repository;

/// <summary>
/// 缓存仓库
/// </summary>
public interface ICacheRepository
{
    string KeyPrefix { get; }

    Task SetAsync<T>(string key, T data, int seconds, CacheDependent? dependent = null, bool fireAndForget = false) where T : class, new();

    Task<T?> GetAsync<T>(string key) where T : class, new();

    Task<bool> ExistsAsync(string key);

    Task RemoveAsync(string key);

    /// <summary>
    /// Removes every entry set with this dependent.
    /// </summary>
    Task RemoveAsync(CacheDependent dependent);

    Task ClearAsync();

    Task<string[]> GetAllKeysAsync();

    /// <summary>
    /// Groups entries under a dependency key so they can be removed together.
    /// </summary>
    public class CacheDependent
    {
        private readonly string key;

        public CacheDependent(string key)
        {
            this.key = key;
        }

        public string GetKey()
        {
            return key;
        }
    }
}
