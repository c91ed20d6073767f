// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
// The Redis server is not rebuilt: entries are kept as JSON in a store that every instance
// shares, since the data is booted through one service provider and read through another.
using System.Collections.Concurrent;
using MongoDB.Driver;
using Newtonsoft.Json;

namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public interface IRedisCacheStorage
    {
        Task<T> Get<T>(string key, string x = "") where T : new();
        Task Boot<T>(string tenantId, string identifierName);
    }

    public class RedisCacheStorage : IRedisCacheStorage
    {
        private static readonly ConcurrentDictionary<string, string> store = new();
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IBlocksMongoDbDataContextProvider dataContextProvider;

        public RedisCacheStorage(ISecurityContextProvider securityContextProvider, IBlocksMongoDbDataContextProvider dataContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
            this.dataContextProvider = dataContextProvider;
        }

        public Task<T> Get<T>(string key, string x = "") where T : new()
        {
            var cacheKey = $"{securityContextProvider.GetSecurityContext().TenantId}:{typeof(T).Name}:{key}{x}";
            return Task.FromResult(store.TryGetValue(cacheKey, out var json) ? JsonConvert.DeserializeObject<T>(json) : new T());
        }

        public async Task Boot<T>(string tenantId, string identifierName)
        {
            var documents = await dataContextProvider.GetTenantDataContext(tenantId)
                .GetCollection<T>($"{typeof(T).Name}s").Find(FilterDefinition<T>.Empty).ToListAsync();
            foreach (var document in documents)
            {
                var key = typeof(T).GetProperty(identifierName)?.GetValue(document)?.ToString();
                store[$"{tenantId}:{typeof(T).Name}:{key}"] = JsonConvert.SerializeObject(document);
            }
        }
    }

    public class EntityCache
    {
        private static readonly ConcurrentDictionary<string, string> store = new();
        private readonly ISecurityContextProvider securityContextProvider;

        public EntityCache(ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
        }

        public Task<T> Get<T>(string key, string x = "")
        {
            var cacheKey = $"{securityContextProvider.GetSecurityContext().TenantId}:{typeof(T).Name}:{key}{x}";
            return Task.FromResult(store.TryGetValue(cacheKey, out var json) ? JsonConvert.DeserializeObject<T>(json) : default);
        }

        public Task Set<T>(string tenantId, string key, T data, string x = "")
        {
            store[$"{tenantId}:{typeof(T).Name}:{key}{x}"] = JsonConvert.SerializeObject(data);
            return Task.CompletedTask;
        }
    }
}
