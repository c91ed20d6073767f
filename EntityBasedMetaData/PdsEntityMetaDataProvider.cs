/*
 * Builds entity metadata by reflecting over the entity types and the connection entity type that
 * IAssemblyLoaderService returns. Get builds the list once per instance and caches it.
 * BuildEntityMeta walks each type's public properties, classifies them through
 * AttributeDetailsProvider and, when recursive is set, descends into complex property types. Built
 * entities are kept in the static PdsEntityMetaDataBuilderHelper map, keyed by simple type name,
 * so repeated or cyclic references resolve to the same EntityMeta instance.
 */
using Microsoft.Extensions.Logging;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.MetaDataContracts;
using ObvaRen.GraphQL.MetaDataModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObvaRen.GraphQL.EntityBasedMetaData
{
    public class PdsEntityMetaDataProvider : IEntityMetaDataProvider
    {
        public ILogger<PdsEntityMetaDataProvider> Log { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }
        /// <summary>
        /// Stays null until the first Get call. After that every call returns this list, whatever
        /// recursive argument it passes.
        /// </summary>
        private List<EntityMeta> _cachedMetaData = null;
        public PdsEntityMetaDataProvider(
            ILogger<PdsEntityMetaDataProvider> log,
            IAssemblyLoaderService assemblyLoaderService
        )
        {
            Log = log;
            AssemblyLoaderService = assemblyLoaderService;
        }
        private EntityMeta BuildEntityMeta(Type type, bool recursive)
        {
            // The lookup uses Type.Name, so two types with the same simple name in different
            // namespaces share one entry. Because the map is static, entries also outlive this
            // provider instance.
            if (PdsEntityMetaDataBuilderHelper.HasEntityMetaListKey(type.Name))
            {
                return PdsEntityMetaDataBuilderHelper.GetEntityMetaListValue(type.Name);
            }
            var entity = new EntityMeta()
            {
                EntityName = type.Name,
                FullName = type.FullName
            };
            // The entity is registered before its properties are walked, so a property that leads
            // back to this type hits the check above and recursion stops. That caller gets this
            // entity while its AttributeMetas is still unset.
            PdsEntityMetaDataBuilderHelper.SetEntityMetaListValue(type.Name, entity);
            var attributes = new List<AttributeMeta>();
            foreach (var info in type.GetProperties())
            {
                var attribute = new AttributeMeta()
                {
                    Name = info.Name
                };
                var propertyType = AttributeDetailsProvider.Get(info.PropertyType);


                attribute.DataType = propertyType.ElementTypeName;
                // An unsupported property is still recorded, but the whole entity is flagged and
                // the loop stops, so later properties get no attribute entry.
                if (propertyType.NotSupportedType)
                {
                    attributes.Add(attribute);
                    entity.IsNotSupported = true;
                    break;
                }
                if (propertyType.IsCollection)
                {
                    attribute.IsCollection = true;
                }


                // Without recursive, a complex property keeps only its type name and gets no
                // ObjectTypeDetails.
                if (propertyType.IsComplexObject && recursive)
                {
                    var metaInfo = BuildEntityMeta(propertyType.ElementType, true);
                    attribute.ObjectTypeDetails = metaInfo;
                    // A nested type that is still being built, as in a cycle, is not flagged yet,
                    // so this check only sees failures of nested types that are already complete.
                    if (metaInfo.IsNotSupported)
                    {
                        attributes.Add(attribute);
                        entity.IsNotSupported = true;
                        break;
                    }
                }


                attributes.Add(attribute);
            }
            entity.AttributeMetas = attributes;
            return entity;
        }
        public IEnumerable<EntityMeta> Get(bool recursive = false)
        {
            if (_cachedMetaData == null)
            {
                Log.LogDebug("1. EntityMetaData-Build:Start Going to Build Entity Meta data from Assembly directory");
                var outputList = new List<EntityMeta>();
                var pdsEntities = AssemblyLoaderService.GetPdsEntityTypes();
                // Count() enumerates the returned sequence once more, just for the log message.
                Log.LogDebug($"1.1 Found {pdsEntities.Count()} entities to build metadata");
                foreach (var modelType in pdsEntities)
                {
                    var entity = BuildEntityMeta(modelType, recursive);

                    AddIfNotExist(outputList, entity);
                }

                //PDS- Added Connection Entities
                var connectionEntities = BuildEntityMeta(AssemblyLoaderService.GetConnectionEntityType(), recursive);
                AddIfNotExist(outputList, connectionEntities);

                Log.LogDebug($"1.1 Metadata build done {outputList.Count} entities");
                Log.LogDebug("1. EntityMetaData-Build:Finished successfully.");
                _cachedMetaData = outputList.ToList(); // create copy.
            }

            return _cachedMetaData;

        }

        private void AddIfNotExist(List<EntityMeta> entityMetas, EntityMeta entityMeta)
        {
            // Only top-level types are added here, so entities reached only through recursion
            // appear solely as ObjectTypeDetails. A name that is already present is logged at
            // Information level, and the later entity is dropped.
            if (entityMetas.Any(p => p.EntityName == entityMeta.EntityName))
            {
                Log.LogInformation($"Failed to load entity:: {entityMeta.EntityName}");
                return;
            }
            entityMetas.Add(entityMeta);
        }
    }
}
