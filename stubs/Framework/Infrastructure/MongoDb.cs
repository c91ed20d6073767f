// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;

namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public interface IBlocksMongoDbDataContextProvider
    {
        IMongoDatabase GetTenantDataContext();
        IMongoDatabase GetTenantDataContext(string tenantId);
        IQueryable<T> GetQueryableCollection<T>(string tenantId);
    }

    /// <summary>
    /// Each tenant's data is the database named by its id, on the server that the setting
    /// "MongoDbConnectionString" names.
    /// </summary>
    public class BlocksMongoDbDataContextProvider : IBlocksMongoDbDataContextProvider
    {
        private readonly MongoClient client;
        private readonly ISecurityContextProvider securityContextProvider;

        public BlocksMongoDbDataContextProvider(IConfiguration configuration, ISecurityContextProvider securityContextProvider)
        {
            client = new MongoClient(configuration["MongoDbConnectionString"]);
            this.securityContextProvider = securityContextProvider;
        }

        public IMongoDatabase GetTenantDataContext() => GetTenantDataContext(securityContextProvider.GetSecurityContext().TenantId);

        public IMongoDatabase GetTenantDataContext(string tenantId) => client.GetDatabase(tenantId);

        public IQueryable<T> GetQueryableCollection<T>(string tenantId) =>
            GetTenantDataContext(tenantId).GetCollection<T>($"{typeof(T).Name}s").AsQueryable();
    }

    public interface IRepository
    {
        Task SaveAsync<T>(T entity, string collectionName);
    }

    public class MongoDbRepository : IRepository
    {
        private readonly IBlocksMongoDbDataContextProvider dataContextProvider;

        public MongoDbRepository(IBlocksMongoDbDataContextProvider dataContextProvider)
        {
            this.dataContextProvider = dataContextProvider;
        }

        public Task SaveAsync<T>(T entity, string collectionName) =>
            dataContextProvider.GetTenantDataContext().GetCollection<T>(collectionName).InsertOneAsync(entity);
    }
}
