/*
 * Loads every registered tenant's tag validator registrations from the "TagValidators" MongoDB
 * collection during construction and keeps them in memory. Later it resolves validator instances
 * lazily for each request. Every tag must have a registration with an exact match on tag name,
 * tenant and entity name. For each matching registration whose ValidationRequire flag is set, the
 * validator type is resolved from the service provider. A missing registration or instance yields
 * one TagValidatorRegistrationError and ends the enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Newtonsoft.Json;
using ObvaRen.Genesis.Framework;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class TagValidatorRegistry : ITagValidatorRegistry
    {
        private const string CollectionName = "TagValidators";
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<TagValidatorRegistry> logger;
        /// <summary>
        /// Filled only from the constructor, so registrations added to the database afterwards are
        /// not seen by this instance.
        /// </summary>
        private readonly List<TagValidatorEntity> tagValidators = new List<TagValidatorEntity>();

        public TagValidatorRegistry(ITenants tenants, IServiceProvider serviceProvider,IBlocksMongoDbDataContextProvider mongodbDataContextProvider, ILogger<TagValidatorRegistry> logger)
        {
            this.serviceProvider = serviceProvider;
            this.logger = logger;
            LoadTagValidatorRegistrations(tenants, mongodbDataContextProvider);
        }

        void LoadTagValidatorRegistrations(ITenants tenants,IBlocksMongoDbDataContextProvider mongodbDataContextProvider)
        {
            foreach (var tenant in tenants.GetAllRegisteredTenants())
            {
                try
                {
                    // Every document in the tenant's collection is read. TenantId is set from the
                    // tenant being loaded so that GetValidators can filter on it.
                    var tenantTagValidators = mongodbDataContextProvider.GetTenantDataContext(tenant.ItemId).GetCollection<TagValidatorEntity>(CollectionName, null).Find(_ => true).ToList();
                    tenantTagValidators.ForEach(lr => lr.TenantId = tenant.ItemId);
                    tagValidators.AddRange(tenantTagValidators);
                }
                catch (Exception ex)
                {
                    // A failure for one tenant is logged and skipped so the other tenants still
                    // load. That tenant then has no registrations, and any lookup for it yields
                    // the registration error.
                    logger.LogInformation("Exception occured loading tagvalidator for tenant{tenant}. Exception: {ex}",tenant,JsonConvert.SerializeObject(ex));
                }
            }
        }

        public IEnumerable<object> GetValidators(string tenantId, string entityName,IEnumerable<string> tagNames)
        {
            // This is an iterator, so nothing runs until the caller enumerates it, and a caller
            // that stops early also stops resolution.
            foreach (string tagName in tagNames)
            {
                // The comparison uses string.Equals, which is exact and case-sensitive. The query
                // is re-evaluated by both Any and the foreach below.
                IEnumerable<TagValidatorEntity> validators = from r in tagValidators
                                                             where r.TagName.Equals(tagName) && r.TenantId.Equals(tenantId) && r.AppliesToEntity.Equals(entityName)
                                                             select r;

                if (!validators.Any())
                {
                    string errorMessage = $"No tag registration found for TagName: {tagName} that AppliesToEntity: {entityName} in tenant: {tenantId}. Are you missing tag validator entry in collection {CollectionName}?";
                    yield return new TagValidatorRegistrationError() { ErrorMessage = errorMessage };
                    // yield break ends the whole sequence, not just this tag, so later tags are
                    // not checked at all.
                    yield break;
                }
                foreach (TagValidatorEntity validator in validators)
                {
                    // Registrations with ValidationRequire set to false produce neither a
                    // validator nor an error.
                    if (validator.ValidationRequire)
                    {
                        // The stored type name gets the assembly name appended: a ValidatorType of
                        // "A.B" becomes "A.B, TagValidators". If the type cannot be loaded, the
                        // result is null and the service lookup is skipped.
                        Type serviceType = Type.GetType(string.Format("{0}, TagValidators", validator.ValidatorType));
                        object serviceInstance = serviceType == null ? null : serviceProvider.GetService(serviceType);
                        if (serviceInstance == null)
                        {
                            string errorMessage = $"No tag validator instance of type: {serviceType} found for TagName: {tagName} that AppliesToEntity: {entityName} in tenant: {tenantId}.";
                            yield return new TagValidatorRegistrationError() { ErrorMessage = errorMessage };
                            yield break;
                        }
                        yield return serviceInstance;
                    }
                }
            }
        }
    }
}
