// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
using Microsoft.Extensions.Configuration;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;

namespace ObvaRen.Genesis.Framework
{
    public interface ITenants
    {
        IEnumerable<Tenant> GetAllRegisteredTenants();
    }

    [BsonIgnoreExtraElements]
    public class Tenant
    {
        [BsonId]
        public string ItemId { get; set; }
    }

    /// <summary>
    /// The tenant documents of collection "Tenants" in the root database named by the setting
    /// "RootDatabaseName".
    /// </summary>
    public class Tenants : ITenants
    {
        private readonly IBlocksMongoDbDataContextProvider dataContextProvider;
        private readonly IConfiguration configuration;

        public Tenants(IBlocksMongoDbDataContextProvider dataContextProvider, IConfiguration configuration)
        {
            this.dataContextProvider = dataContextProvider;
            this.configuration = configuration;
        }

        public IEnumerable<Tenant> GetAllRegisteredTenants()
        {
            return dataContextProvider.GetTenantDataContext(configuration["RootDatabaseName"])
                .GetCollection<Tenant>("Tenants").Find(FilterDefinition<Tenant>.Empty).ToList();
        }
    }
}
