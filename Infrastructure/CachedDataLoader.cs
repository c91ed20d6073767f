/*
 * Loads per-tenant reference data from MongoDB into caches. Boot walks each tenant and fills the
 * entity cache with three data sets through Boot<T>, then hands a fourth data set to the Redis
 * cache storage. Each document is stored under the value of its identifier property.
 */
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Models;
using ObvaRen.Genesis.Framework;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class CachedDataLoader
    {
        readonly ITenants tenants;
        readonly EntityCache entityCache;
        readonly IRedisCacheStorage redisCacheStorage;
        readonly ILogger<CachedDataLoader> cachedDataLoaderLogger;
        readonly IBlocksMongoDbDataContextProvider zalvalorMongoDbDataContextProvider;
        
        /// <summary>
        /// GetService yields null for any service that is not registered, so each of these must be
        /// registered before Boot runs.
        /// </summary>
        public CachedDataLoader(IServiceProvider serviceProvider)
        {            
            tenants = (ITenants)serviceProvider.GetService(typeof(ITenants));
            entityCache = (EntityCache)serviceProvider.GetService(typeof(EntityCache));
            redisCacheStorage = (IRedisCacheStorage)serviceProvider.GetService(typeof(IRedisCacheStorage));
            cachedDataLoaderLogger = (ILogger<CachedDataLoader>)serviceProvider.GetService(typeof(ILogger<CachedDataLoader>));            
            zalvalorMongoDbDataContextProvider= (IBlocksMongoDbDataContextProvider)serviceProvider.GetService(typeof(IBlocksMongoDbDataContextProvider));
        }

        public async Task Boot(IEnumerable<string> TenantIds=null)
        {
            // With no list given, every registered tenant is booted by its ItemId; an empty list
            // boots none.
            var tenantIds = TenantIds == null ? tenants.GetAllRegisteredTenants().Select(t => t.ItemId) : TenantIds;

            foreach (var tenantId in tenantIds)
            {
                // An error here stops the remaining data sets for that tenant only; it is logged
                // and the loop moves on to the next tenant.
                try
                {
                    await Boot<UserReadableData>(tenantId, "EntityName");
                    await Boot<EntityDefaultPermissionSettings>(tenantId, "EntityName");
                    await Boot<MicroservicesConfig>(tenantId, "EntityName");
                    await redisCacheStorage.Boot<EntityColumnPermisssion>(tenantId, "EntityName");

                    cachedDataLoaderLogger.LogInformation("Boot (Caching) done for " + tenantId);
                }
                catch (Exception ex)
                {
                    cachedDataLoaderLogger.LogError(ex, "Failed to boot cached data for tenant: " + tenantId);
                }
            }
            cachedDataLoaderLogger.LogInformation("Boot done for all tenants..");
        }

        /// <summary>
        /// This will override (if exist) the data from same key in entity cache
        /// *MicroservicesConfig data must exist with "MicroservicesConfig" as identifier
        /// </summary>
        /// <typeparam name="T">Data Type</typeparam>
        /// <param name="identifierName">Property name</param>
        /// <param name="dataFilters">Get filtered data only</param>
        private async Task Boot<T>(string tenantId, string identifierName, Expression<Func<T, bool>> dataFilters = null)
        {
            var datalayer = zalvalorMongoDbDataContextProvider.GetQueryableCollection<T>(tenantId);
            // Without a filter, every document in the tenant's collection is loaded.
            var dataToBoot = dataFilters == null ? datalayer.Where(_ => true) : datalayer.Where(dataFilters);
            foreach (var data in dataToBoot)
            {
                // Reads the identifier property by reflection; a missing property or a null value
                // gives a null key.
                var entityName = data.GetType().GetProperty(identifierName)?.GetValue(data, null)?.ToString();
                // MicroservicesConfig documents are keyed by their type name instead. With several
                // such documents, each one overwrites the previous entry under the key
                // MicroservicesConfig.
                if(data.GetType().Name == "MicroservicesConfig")
                {
                    entityName = data.GetType().Name;
                }
                if(String.IsNullOrEmpty(entityName))
                {
                    // This exception leaves Boot<T>, which abandons the rest of that tenant's
                    // boot; Boot catches it and logs it.
                    throw new Exception(identifierName + " does not exist in existing data");
                }
                await entityCache.Set<T>(tenantId, entityName, data, "");
            }
        }
    }
}
