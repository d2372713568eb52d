// Stand-in for ABP's typed distributed cache (Volo.Abp.Caching), over Microsoft's IDistributedCache, as JSON.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null, bool? hideErrors = null,
            bool considerUow = false, CancellationToken token = default);
        Task RemoveAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
    }

    /// <summary>
    /// hideErrors and considerUow are ignored: cache failures propagate and writes happen at once,
    /// whereas ABP's cache hides errors by default and can defer writes to the unit of work.
    /// </summary>
    public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        private readonly IDistributedCache _cache;

        public DistributedCache(IDistributedCache cache)
        {
            _cache = cache;
        }

        private static string Name(string key) => typeof(TCacheItem).FullName + ":" + key;

        public async Task<TCacheItem> GetAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            var bytes = await _cache.GetAsync(Name(key), token);
            return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }

        public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null, bool? hideErrors = null,
            bool considerUow = false, CancellationToken token = default)
            => _cache.SetAsync(Name(key), JsonSerializer.SerializeToUtf8Bytes(value), options ?? new DistributedCacheEntryOptions(), token);

        public Task RemoveAsync(string key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
            => _cache.RemoveAsync(Name(key), token);
    }
}
