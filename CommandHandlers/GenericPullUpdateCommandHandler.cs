/*
 * Applies a filtered bulk update to the collection named after the entity type plus "s". The
 * update combines a $set built from the command's entity data with optional $pull and $push
 * documents and an array filter. HandleAsync first validates every stored record matched by the
 * command's own filter, merged with the incoming data. It then narrows the filter with row-level
 * write security and, when the caller has an organization and the type is listed as
 * organizational, with the organization id. Column permissions from the cache storage are checked
 * for both the entity data keys and the top-level fields of the pull and push documents before
 * anything is written. After the update, an event carrying the serialized command is sent to the
 * service exchange.
 */
using System.Reflection;
using FluentValidation.Results;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;
using ObvaRen.GraphQL.Validators;

namespace ObvaRen.GraphQL.CommandHandlers
{
    public class GenericPullUpdateCommandHandler : ICommandHandler<GenericPullUpdateCommand, GraphQlCommandResponse>
    {
        public ISecurityContextProvider SecurityDataProvider { get; set; }
        public IBaseEntityValidator BaseEntityValidator { get; set; }
        public RowLevelSecurityValidator RowLevelSecurityValidator { get; set; }
        public IServiceClient ZalvalorBus { get; set; }
        public IBlocksMongoDbDataContextProvider MongoRepository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }
        /// <summary>
        /// Supplies the MicroservicesConfig that lists which entity types are organizational.
        /// </summary>
        private readonly EntityCache entityCache;

        /// <summary>
        /// These keys are never checked for column permissions and never copied into $set.
        /// LastUpdateDate and LastUpdatedBy are added by BuildUpdatableAttributes itself, so
        /// dropping the caller's copies also keeps Dictionary.Add from throwing on a duplicate key.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames = new[]
        {"ItemId", "RolesAllowedToRead", "IdsAllowedToRead",
            "RolesAllowedToWrite", "IdsAllowedToWrite", "RolesAllowedToUpdate", "IdsAllowedToUpdate",
            "RolesAllowedToDelete", "IdsAllowedToDelete", "CreateDate", "CreatedBy", "Language",
            "TenantId", "LastUpdateDate", "LastUpdatedBy"};

        public GenericPullUpdateCommandHandler(IRedisCacheStorage redisCacheStorage,
                                               IBlocksMongoDbDataContextProvider repository,
                                               ISecurityContextProvider securityDataProvider,
                                               IBaseEntityValidator baseEntityValidator,
                                               RowLevelSecurityValidator rowLevelSecurityValidator,
                                               IServiceClient zalvalorBus,
                                               IAssemblyLoaderService assemblyLoaderService,
                                               EntityCache entityCache)
        {
            RedisCacheStorage = redisCacheStorage;
            SecurityDataProvider = securityDataProvider;
            BaseEntityValidator = baseEntityValidator;
            RowLevelSecurityValidator = rowLevelSecurityValidator;
            ZalvalorBus = zalvalorBus;
            MongoRepository = repository;
            AssemblyLoaderService = assemblyLoaderService;
            this.entityCache = entityCache;
        }

        /// <summary>
        /// For each record matched by the unsecured filter, builds the entity as it would look
        /// after the update and runs the base validator on it. The result is the first failure, or
        /// the last record's result when all pass. When nothing matches, a new valid result is
        /// returned.
        /// </summary>
        private ValidationResult ValidateAllObject(JObject EntityData, string TypeName, string Filter, Type entityType)
        {
            var validationResult = new ValidationResult();
            var collection = MongoRepository.GetTenantDataContext().GetCollection<BsonDocument>($"{TypeName}s");
            var filterValue = BsonSerializer.Deserialize<BsonDocument>(Filter);
            var records = collection.Find(filterValue).ToEnumerable();
            bool hasEntity = false;
            foreach (var item in records)
            {
                IDictionary<string, object> expando = new System.Dynamic.ExpandoObject();

                // convert given item into IDictionary so that it can be merged with result
                foreach (var pair in EntityData)
                {
                    expando.Add(pair.Key, pair.Value);
                }

                // The stored document is turned into a JObject through a dictionary and JSON, so
                // its values can sit beside the incoming JToken values.
                JObject storedRecord = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(item.ToDictionary()));
                PropertyInfo[] entityProperties = typeof(EntityBase).GetProperties();

                foreach (var property in storedRecord)
                {
                    // Incoming keys win, and the stored _id becomes ItemId. Stored fields are
                    // added only when their key is absent and is not an EntityBase property. For
                    // example, stored {_id: 5, Name: "a", Qty: 2} with incoming {Name: "b"} gives
                    // {Name: "b", ItemId: 5, Qty: 2}, provided Name and Qty are not EntityBase
                    // properties.
                    if (!entityProperties.Any(p => p.Name == property.Key) && !expando.ContainsKey(property.Key == "_id" ? "ItemId" : property.Key))
                    {
                        expando.Add(property.Key == "_id" ? "ItemId" : property.Key, property.Value);
                    }
                }

                // The resolved type must derive from EntityBase. The base validator gets false
                // here, where the insert handler passes true.
                var entityObject = (EntityBase)JObject.FromObject(expando).ToObject(entityType);

                var entityValidation = BaseEntityValidator.IsSatisfiedby(entityObject, TypeName, false);

                if (!hasEntity)
                {
                    validationResult = entityValidation;
                    hasEntity = true;
                }
                else
                {
                    validationResult = validationResult.IsValid ? entityValidation : validationResult;
                }

            }
            return validationResult;
        }

        /// <summary>
        /// Each check returns before any write, in this order: merged-record validation, filter
        /// building, column checks on the entity data, column checks on the pull and push
        /// documents, then the update and the event.
        /// </summary>
        public async Task<GraphQlCommandResponse> HandleAsync(GenericPullUpdateCommand command)
        {
            var entityType = AssemblyLoaderService.GetType(command.TypeFullName);
            // entityObject serves only as the source of typed values for $set.
            var entityObject = (EntityBase)command.EntityData.ToObject(entityType);

            var responseValidation = ValidateAllObject(command.EntityData, command.TypeName, command.Filter, entityType);
            if (!responseValidation.IsValid)
                return new GraphQlCommandResponse(responseValidation);

            var authData = SecurityDataProvider.GetSecurityContext();

            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            // The command's filter is passed through the row-level security injection for the
            // Write action. The organization condition is then ANDed onto the result.
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Write, authData);

            // append filter with organization id if present
            if (!string.IsNullOrEmpty(authData.OrganizationId))
            {
                var microservicesConfig = await entityCache.Get<MicroservicesConfig>(nameof(MicroservicesConfig));
                
                // The organization condition is added only when the config exists, has an
                // organizational entity list, and that list contains this type name.
                if (microservicesConfig != null && microservicesConfig.OrganizationalEntites != null && microservicesConfig.OrganizationalEntites.Contains(command.TypeName))
                {
                    filter &= Builders<BsonDocument>.Filter.Eq("OrganizationId", authData.OrganizationId);
                }
            }
            // A null or empty string becomes null, and DoUpdateBasedOnFilter then leaves out
            // $pull, $push or the array filter.
            var updateQuery = string.IsNullOrEmpty(command.UpdateQuery) ? null : BsonSerializer.Deserialize<BsonDocument>(command.UpdateQuery);
            var pushQuery = string.IsNullOrEmpty(command.PushQuery) ? null : BsonSerializer.Deserialize<BsonDocument>(command.PushQuery);
            var arrayFilter = string.IsNullOrEmpty(command.ArrayFilter) ? null : BsonSerializer.Deserialize<BsonDocument>(command.ArrayFilter);

            var columnSecurityValidation = await ValidateColumnLevelSecurity(command.TypeName, command.EntityData, authData);
            if (!columnSecurityValidation.IsValid)
            {
                return new GraphQlCommandResponse(columnSecurityValidation);
            }

            var queryColumnSecurityValidation = await ValidateQueryColumnLevelSecurity(command.TypeName, new[] { updateQuery, pushQuery }, authData);
            if (!queryColumnSecurityValidation.IsValid)
            {
                return new GraphQlCommandResponse(queryColumnSecurityValidation);
            }

            var updatableAttributes = BuildUpdatableAttributes(authData, command, entityType, entityObject);

            await DoUpdateBasedOnFilter(command.TypeName, updatableAttributes, filter, updateQuery, pushQuery, arrayFilter);

            return ZalvalorBus.SendToExchange<GraphQlCommandResponse>("GraphQlServiceExchange",
                                                                  CreateEventData(command),
                                                                  authData);
        }

        /// <summary>
        /// Two checks run. First, the caller needs a role in the entity-wide permission list. Then
        /// every incoming key not in UpdateIgnoredPropertyNames needs an attribute with that exact
        /// column name whose permissions share a role with the caller. For example, roles
        /// ["editor"] against a Price attribute allowing only ["admin"] fails on Price. The first
        /// failure is returned as a single error.
        /// </summary>
        private async Task<ValidationResult> ValidateColumnLevelSecurity(string entityType, JObject updates, SecurityContext authData)
        {
            var validationResult = new ValidationResult();
            var cachedEntityPermission = await RedisCacheStorage.Get<EntityColumnPermisssion>(entityType);

            if (authData.Roles == null || cachedEntityPermission.Permissions == null || !cachedEntityPermission.Permissions.Any(p => authData.Roles.Contains(p)))
            {
                validationResult.Errors.Add(new ValidationFailure("Don't have permission to update entity", "Column level security failed"));
                return validationResult;
            }

            foreach (var propertyInfo in updates)
            {
                if (!UpdateIgnoredPropertyNames.Contains(propertyInfo.Key) && !cachedEntityPermission.Attributes.Any(a =>
                    {
                        if (a.ColumnName == propertyInfo.Key && a.Permissions != null)
                        {
                            return a.Permissions.Any(p => authData.Roles.Contains(p));
                        }
                        return false;
                    }))
                {
                    validationResult.Errors.Add(new ValidationFailure("Don't have permission to update column " + propertyInfo.Key, "Column level security failed"));
                    return validationResult;
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Each name in the pull and push documents is cut at its first dot. For example,
        /// "Items.$[i].Qty" and "Items" both become "Items", so each field is checked once. With no
        /// names, the cache is not read and the result is valid. Unlike
        /// ValidateColumnLevelSecurity, there is no entity-wide role check and no ignored names. A
        /// null cache entry or attribute list fails on the first field.
        /// </summary>
        private async Task<ValidationResult> ValidateQueryColumnLevelSecurity(string entityType, IEnumerable<BsonDocument> queries, SecurityContext authData)
        {
            var validationResult = new ValidationResult();
            var columnNames = queries.Where(q => q != null)
                                     .SelectMany(q => q.Names)
                                     .Select(n => n.Split('.')[0])
                                     .Distinct()
                                     .ToList();
            if (columnNames.Count == 0)
            {
                return validationResult;
            }

            var cachedEntityPermission = await RedisCacheStorage.Get<EntityColumnPermisssion>(entityType);

            foreach (var columnName in columnNames)
            {
                if (authData.Roles == null || cachedEntityPermission?.Attributes == null || !cachedEntityPermission.Attributes.Any(a =>
                        a.ColumnName == columnName && a.Permissions != null && a.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure("Don't have permission to update column " + columnName, "Column level security failed"));
                    return validationResult;
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Starts with the update date and user. Each remaining incoming key is then read back from
        /// the typed entityObject, so values carry the entity's property types rather than JSON
        /// token types. A key with no matching public property is still written, as null.
        /// </summary>
        private static Dictionary<string, object> BuildUpdatableAttributes(SecurityContext authData, GenericPullUpdateCommand command, Type entityType, object entityObject)
        {
            var updateDictionary = new Dictionary<string, object>() {
                { "LastUpdateDate", DateTime.UtcNow },
                { "LastUpdatedBy", authData.UserId.ToString() }
            };

            foreach (var propertyInfo in command.EntityData)
            {
                if (UpdateIgnoredPropertyNames.Contains(propertyInfo.Key))
                    continue;

                var property = entityType.GetProperty(propertyInfo.Key);

                var value = property?.GetValue(entityObject);
                updateDictionary.Add(propertyInfo.Key, value);
            }

            return updateDictionary;
        }

        private Task DoUpdateBasedOnFilter(string entityName, IDictionary<string, object> updates, FilterDefinition<BsonDocument> filter, BsonDocument updateQuery, BsonDocument pushQuery, BsonDocument arrayFilter)
        {
            // $set is always present, so LastUpdateDate and LastUpdatedBy change on every matched
            // record.
            var subQuery = new BsonDocument(true);
            // Each value is written by the serializer of its own type, as the entity stores it.
            var setDocument = new BsonDocument();
            using (var writer = new MongoDB.Bson.IO.BsonDocumentWriter(setDocument))
            {
                writer.WriteStartDocument();
                foreach (var update in updates)
                {
                    writer.WriteName(update.Key);
                    // A null value has no runtime type, so it goes through the object serializer,
                    // which writes a BSON null.
                    BsonSerializer.Serialize(writer, update.Value?.GetType() ?? typeof(object), update.Value);
                }
                writer.WriteEndDocument();
            }
            subQuery.Add("$set", setDocument);
            if (updateQuery != null)
            {
                subQuery.Add("$pull", updateQuery);
            }
            if (pushQuery != null)
            {
                subQuery.Add("$push", pushQuery);
            }
            var collection = MongoRepository.GetTenantDataContext().GetCollection<BsonDocument>($"{entityName}s");
            // The array filter becomes the only entry of ArrayFilters, so paths in the pull or
            // push documents can refer to its identifier with $[name].
            if (arrayFilter != null)
            {
                List<ArrayFilterDefinition> arrayFilterDefs = new List<ArrayFilterDefinition>()
                {
                    new BsonDocumentArrayFilterDefinition<BsonDocument>(arrayFilter)
                };
                var updateOptions = new UpdateOptions { ArrayFilters = arrayFilterDefs };
                // Every document matching the final filter is updated. The task is returned
                // without being awaited here, and HandleAsync awaits it.
                return collection.UpdateManyAsync(filter, subQuery, updateOptions);
            }
            else
            {
                return collection.UpdateManyAsync(filter, subQuery);
            }
        }

        /// <summary>
        /// The payload is the serialized command, not the updated records, which are never read
        /// back. The event type is the type name plus ".Updated".
        /// </summary>
        private static GraphQlDataChangeEvent CreateEventData(GenericPullUpdateCommand command)
        {

            return new GraphQlDataChangeEvent
            {
                EventType = $"{command.TypeName}.Updated",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
            };
        }

        /// <summary>
        /// Blocks until HandleAsync completes and rethrows its original exception unwrapped.
        /// </summary>
        public GraphQlCommandResponse Handle(GenericPullUpdateCommand command)
        {
            return HandleAsync(command).GetAwaiter().GetResult();
        }
    }
}
