/*
 * Finds entity and validator types by reflection through TypeLoader and records them in three
 * process-wide sorted dictionaries keyed by type full name. The static scan methods fill these
 * dictionaries and the instance getters only read them, so a getter finds nothing until the
 * matching scan has run. Entity scanning also ensures each entity has a MongoDB BSON class map.
 * Both validator scans register every newly found validator type as a singleton in the supplied
 * service collection.
 */
using MongoDB.Bson.Serialization;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class AssemblyLoaderService : IAssemblyLoaderService
    {
        /// <summary>
        /// Static, so every instance and every scan share the same maps. Entries are never removed,
        /// and a repeated scan only adds types whose full name is not yet present.
        /// </summary>
        private static readonly IDictionary<string, Type> primaryEntityDefinitions = new SortedDictionary<string, Type>();
        private static readonly IDictionary<string, Type> tagValidatorsDefinitions = new SortedDictionary<string, Type>();
        private static readonly IDictionary<string, Type> childTagValidatorsDefinitions = new SortedDictionary<string, Type>();


        /// <summary>
        /// Exact lookup by namespace-qualified full name; returns null instead of throwing when no
        /// scan has recorded the type.
        /// </summary>
        public Type GetType(string typeFullName) => primaryEntityDefinitions.ContainsKey(typeFullName) ? primaryEntityDefinitions[typeFullName] : null;
        /// <summary>
        /// Matches on the short Name only. If two namespaces each hold a class named Order, the one
        /// whose full name sorts first in the dictionary wins; returns null when none match.
        /// </summary>
        public Type GetEntityType(string entityName) => primaryEntityDefinitions.Values.FirstOrDefault(value => value.Name.Equals(entityName));
        public Type GetConnectionEntityType() => typeof(Connection);
        public IEnumerable<Type> GetPdsEntityTypes() => primaryEntityDefinitions.Values.Where(p => typeof(BlocksRootEntityBase).IsAssignableFrom(p) && typeof(IRowLevelSecurity).IsAssignableFrom(p) && p.IsClass);

        /// <summary>
        /// Scan for Primary Entities directory must contains "Entities" 
        /// </summary>
        public static void ScanPrimaryEntities(string assemblyRootDirectory, ILogger<TypeLoader> logger, List<Type> EntityTypes = null,bool fromAppRootFolder=true)
        {
            var zalvalorRootEntityBaseType = typeof(BlocksRootEntityBase);            
            var iRowLevelSecurityType = typeof(IRowLevelSecurity);
            // The filter accepts classes that derive from BlocksRootEntityBase and implement
            // IRowLevelSecurity. A non-empty EntityTypes list further limits results to its
            // members, while null or an empty list admits every such type.
            var entityTypes =
                TypeLoader.Load(assemblyRootDirectory,
                "Entities",
                type =>
                type.IsClass && zalvalorRootEntityBaseType.IsAssignableFrom(type) && iRowLevelSecurityType.IsAssignableFrom(type) && (((EntityTypes != null && EntityTypes.Count > 0) && EntityTypes.Contains(type)) || (EntityTypes == null || EntityTypes.Count == 0)), logger, fromAppRootFolder).Distinct();

            foreach (var entityType in entityTypes)
            {
                // The duplicate check ignores case, so Foo.Order and foo.order count as one entity
                // and only the first one found is kept.
                if (!primaryEntityDefinitions.Any(t => t.Key.Equals(entityType.FullName, StringComparison.InvariantCultureIgnoreCase)))
                {                    
                    // A failure while adding the type or looking up its class map is logged rather
                    // than rethrown, so one bad type doesn't stop the rest of the scan.
                    try
                    {
                        primaryEntityDefinitions.Add(entityType.FullName, entityType);
                        LookupBsonClassMap(entityType);
                    }
                    catch(Exception ex)
                    {
                        logger.LogInformation($"Duplicate entity {entityType.FullName} is not loaded - {ex.Message}");
                    }
                    logger.LogInformation($"Entity {entityType.FullName} is loaded");
                }
            }
            logger.LogInformation($"Scanner found a total of {primaryEntityDefinitions.Count} entities.");
        }

        public static void ScanTagValidators(IServiceCollection container, string assemblyRootDirectory, ILogger<TypeLoader> logger, List<Type> EntityTypes = null, bool fromAppRootFolder=true)
        {
            var nonGenericTagValidatorType = typeof(ITagSpecificValidator);
            // Accepts a non-abstract type that is assignable to ITagSpecificValidator, or whose
            // direct base type is built from ITagSpecificValidator<>; for the generic case only
            // the immediate base type is checked.
            var tagValidatorTypes = TypeLoader.Load(assemblyRootDirectory, "TagValidators"
                , exportedType =>
                {
                    return
                    !exportedType.IsAbstract &&
                    (nonGenericTagValidatorType.IsAssignableFrom(exportedType)
                    || (exportedType.BaseType != null
                   && exportedType.BaseType.IsGenericType
                   && exportedType.BaseType.GetGenericTypeDefinition() == typeof(ITagSpecificValidator<>)));
                }, logger, fromAppRootFolder);

            foreach (var tagValidatorType in tagValidatorTypes)
            {
                // Uses the same case-insensitive full-name check as for entities, so a type seen
                // in an earlier scan is neither recorded nor registered again.
                if (!tagValidatorsDefinitions.Any(t => t.Key.Equals(tagValidatorType.FullName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    try
                    {
                        tagValidatorsDefinitions.Add(tagValidatorType.FullName, tagValidatorType);
                        // Registered under its own concrete type as a singleton, so one instance
                        // of the validator class serves the whole container.
                        container.AddSingleton(tagValidatorType);
                    }
                    catch (Exception ex)
                    {
                        logger.LogInformation($"Duplicate TagValidator {tagValidatorType.FullName} is not loaded - {ex.Message}");
                    }
                    logger.LogInformation($"TagValidator {tagValidatorType.FullName} is loaded");
                }
            }
            logger.LogInformation("Scanner found a total of {Count} TagValidators.", tagValidatorsDefinitions.Count);
        }


        public static void ScanChildTagValidators(IServiceCollection container, string assemblyRootDirectory, ILogger<TypeLoader> logger, List<Type> EntityTypes = null,bool fromAppRootFolder=true)
        {
            var nonGenericTagValidatorType = typeof(ZalvalorRootEntityBaseValidator);
            // Mirrors ScanTagValidators but matches ZalvalorRootEntityBaseValidator subtypes or
            // types whose direct base is built from BlocksRootEntityBaseValidator<>. Results go
            // into the separate child dictionary, so its duplicate check doesn't see types
            // recorded by ScanTagValidators.
            var tagValidatorTypes = TypeLoader.Load(assemblyRootDirectory, "TagValidators"
                , exportedType =>
                {
                    return
                    !exportedType.IsAbstract &&
                    (nonGenericTagValidatorType.IsAssignableFrom(exportedType)
                    || (exportedType.BaseType != null
                   && exportedType.BaseType.IsGenericType
                   && exportedType.BaseType.GetGenericTypeDefinition() == typeof(BlocksRootEntityBaseValidator<>)));
                }, logger,fromAppRootFolder);

            foreach (var tagValidatorType in tagValidatorTypes)
            {
                if (!childTagValidatorsDefinitions.Any(t => t.Key.Equals(tagValidatorType.FullName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    try
                    {
                        childTagValidatorsDefinitions.Add(tagValidatorType.FullName, tagValidatorType);
                        container.AddSingleton(tagValidatorType);
                    }
                    catch(Exception ex)
                    {
                        logger.LogInformation($"Duplicate Child TagValidator {tagValidatorType.FullName} is not loaded - {ex.Message}");
                    }
                    logger.LogInformation($"Child TagValidator {tagValidatorType.FullName} is loaded");
                }
            }
            logger.LogInformation($"Scanner found a total of {childTagValidatorsDefinitions.Count()} Child TagValidators.");
        }

        private static void LookupBsonClassMap(Type entityType)
        {
            // LookupClassMap creates and registers an automatically mapped class map for a type
            // that has none, so afterwards MongoDB can serialize the entity.
            var isMapFound = BsonClassMap.IsClassMapRegistered(entityType);
            if (!isMapFound) BsonClassMap.LookupClassMap(entityType);
        }
    }
}
