/*
 * Caches serialized objects in a concurrent in-memory dictionary backed by one JSON file per key
 * in a directory, with expiry kept in UTC. Writes go to memory and then to disk; reads try memory
 * first and fall back to the file, putting an unexpired file entry back into memory. Keys can be
 * grouped under a dependent so removing the group removes each member, and a timer removes expired
 * memory entries and their files every minute, starting one minute after construction. Dispose
 * stops that timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
namespace net.xBei.Repository;

/// <summary>
/// 内存+文件缓存仓库实现
/// </summary>
public class MemoryFileCacheRepository : ICacheRepository, IDisposable
{
    private readonly string keyPrefix;
    /// <summary>
    /// The prefix is only exposed here; keys are stored and hashed into file names without it.
    /// </summary>
    public string KeyPrefix => keyPrefix;

    private readonly ConcurrentDictionary<string, CacheItem> memoryCache = new();
    /// <summary>
    /// Maps "dependent:" plus a dependent's key to the set of cache keys registered under it; these
    /// dictionaries serve as sets and always store true. The links live only in memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, bool>> dependents = new();
    /// <summary>
    /// Filled only by SetAsync and emptied by the remove, clear and cleanup paths.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> allKeysSet = new();
    private readonly string cacheDir;
    private readonly Timer? cleanupTimer;

    public MemoryFileCacheRepository(string cacheDirectory, string keyPrefix = "memory:")
    {
        this.keyPrefix = keyPrefix;
        cacheDir = cacheDirectory;
        if (!Directory.Exists(cacheDir))
        {
            Directory.CreateDirectory(cacheDir);
        }

        // 每分钟清理过期项
        cleanupTimer = new Timer(CleanupExpiredItems, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public async Task SetAsync<T>(string key, T data, int seconds, ICacheRepository.CacheDependent? dependent = null, bool fireAndForget = false) where T : class, new()
    {
        // Expiry is fixed at write time: 60 seconds means UtcNow plus one minute, while 0 or a
        // negative count gives an entry every read already treats as expired.
        var expiration = DateTime.UtcNow.AddSeconds(seconds);
        var item = new CacheItem
        {
            Data = JsonSerializer.Serialize(data),
            Expiration = expiration,
            Type = typeof(T).AssemblyQualifiedName ?? typeof(T).FullName ?? ""
        };

        // 存储到内存
        memoryCache[key] = item;
        // 标记所有key
        allKeysSet[key] = true;

        // 异步持久化到文件
        if (fireAndForget)
        {
            // The write is not awaited, so SetAsync returns before the file exists and a write
            // exception never reaches the caller.
            _ = Task.Run(() => SaveToFile(key, item));
        }
        else
        {
            await Task.Run(() => SaveToFile(key, item));
        }

        // The dependent link is recorded after the file write has finished or started.
        if (dependent != null)
        {
            var depKey = "dependent:" + dependent.GetKey();
            var keys = dependents.GetOrAdd(depKey, _ => new ConcurrentDictionary<string, bool>());
            keys[key] = true;
        }
    }

    public async Task<T?> GetAsync<T>(string key) where T : class, new()
    {
        // 先从内存查找
        if (memoryCache.TryGetValue(key, out var item) && item.Expiration > DateTime.UtcNow)
        {
            // Each hit deserializes anew, so every caller gets its own object.
            return JsonSerializer.Deserialize<T>(item.Data);
        }

        // 再从文件查找
        var fileItem = await Task.Run(() => LoadFromFile(key));
        // An expired file entry is ignored here and stays on disk.
        if (fileItem != null && fileItem.Expiration > DateTime.UtcNow)
        {
            memoryCache[key] = fileItem; // 缓存回内存
            return JsonSerializer.Deserialize<T>(fileItem.Data);
        }

        return default;
    }

    public async Task<bool> ExistsAsync(string key)
    {
        if (memoryCache.TryGetValue(key, out var item) && item.Expiration > DateTime.UtcNow)
        {
            return true;
        }
        var fileItem = await Task.Run(() => LoadFromFile(key));
        return fileItem != null && fileItem.Expiration > DateTime.UtcNow;
    }

    public async Task RemoveAsync(string key)
    {
        memoryCache.TryRemove(key, out _);
        allKeysSet.TryRemove(key, out _);
        await Task.Run(() => DeleteFile(key));
    }

    public async Task RemoveAsync(ICacheRepository.CacheDependent dependent)
    {
        var depKey = dependent.GetKey();
        // TryRemove takes the group out first, so a second call for the same dependent finds
        // nothing.
        if (dependents.TryRemove("dependent:" + depKey, out var keys))
        {
            foreach (var key in keys.Keys)
            {
                await RemoveAsync(key);
            }
        }
    }

    public async Task ClearAsync()
    {
        memoryCache.Clear();
        dependents.Clear();
        allKeysSet.Clear();
        await Task.Run(() =>
        {
            if (Directory.Exists(cacheDir))
            {
                // Deletes every file directly in the directory, whatever its extension;
                // subdirectories are untouched.
                foreach (var file in Directory.GetFiles(cacheDir))
                {
                    File.Delete(file);
                }
            }
        });
    }

    public Task<string[]> GetAllKeysAsync()
    {
        return Task.FromResult(allKeysSet.Keys.ToArray());
    }

    private void CleanupExpiredItems(object? state)
    {
        var now = DateTime.UtcNow;
        // Only the in-memory dictionary is scanned, and the expired keys are collected before any
        // removal.
        var expiredKeys = memoryCache.Where(kvp => kvp.Value.Expiration <= now).Select(kvp => kvp.Key).ToList();
        foreach (var key in expiredKeys)
        {
            memoryCache.TryRemove(key, out _);
            allKeysSet.TryRemove(key, out _);
            try
            {
                DeleteFile(key);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A locked file stays; reads skip it as expired and the next write replaces it.
            }
        }
    }

    public void Dispose() => cleanupTimer?.Dispose();

    private void SaveToFile(string key, CacheItem item)
    {
        var filePath = GetFilePath(key);
        // The file holds the whole CacheItem, whose Data is already a JSON string, so the value is
        // serialized twice and the file carries its own expiry.
        var json = JsonSerializer.Serialize(item);
        File.WriteAllText(filePath, json);
    }

    private CacheItem? LoadFromFile(string key)
    {
        var filePath = GetFilePath(key);
        if (File.Exists(filePath))
        {
            try
            {
                var json = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<CacheItem>(json);
            }
            catch
            {
                // An unreadable or malformed file counts as a miss, not an error.
                return null;
            }
        }
        return null;
    }

    private void DeleteFile(string key)
    {
        var filePath = GetFilePath(key);
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private string GetFilePath(string key)
    {
        // SHA-256 of the UTF-8 key in uppercase hex gives a 64-character name without path
        // characters, so any key maps to a valid file in cacheDir.
        var safeKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(cacheDir, $"{safeKey}.cache");
    }

    private class CacheItem
    {
        public string Data { get; set; } = "";
        public DateTime Expiration { get; set; }
        /// <summary>
        /// Assembly-qualified name of the stored type, falling back to the full name and then an
        /// empty string.
        /// </summary>
        public string Type { get; set; } = "";
    }
}
