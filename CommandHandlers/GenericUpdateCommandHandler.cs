/*
 * Applies a generic update to the documents of a MongoDB collection chosen by the entity type
 * name. Before writing, it validates each matched record merged with the incoming fields and
 * checks column permissions for both the set fields and the incremented fields. It also narrows
 * the caller's filter by row-level security and, for configured entities, by organization.
 * HandleAsync drives the whole path: it builds a $set document from the typed entity and writes a
 * change log when exactly one document matches. It then runs UpdateMany and sends an EntityUpdated
 * event to a configured queue and a data change event to GraphQlServiceExchange. Any failed check
 * returns its errors early, with nothing written or sent.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Events;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;

namespace ObvaRen.GraphQL.CommandHandlers
{
    /// <summary>
    /// Command processor for generic entity updates
    /// </summary>
    public class GenericUpdateCommandHandler :
        ICommandHandler<GenericUpdateCommand, GraphQlCommandResponse>
    {
        private readonly ISecurityContextProvider _securityDataProvider;
        /// <summary>
        /// Used only to save change logs; entity reads and writes go through _mongoRepository.
        /// </summary>
        private readonly IRepository _repository;
        private readonly IBaseEntityValidator _baseEntityValidator;
        private readonly IServiceClient _zalvalorBus;
        private readonly IBlocksMongoDbDataContextProvider _mongoRepository;
        /// <summary>
        /// Holds per-entity column permissions, read by ValidateColumnLevelSecurity under the
        /// entity type name.
        /// </summary>
        private readonly IRedisCacheStorage _redisCacheStorage;
        private readonly IAssemblyLoaderService _assemblyLoaderService;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used only to look up MicroservicesConfig for organization scoping.
        /// </summary>
        private readonly EntityCache entityCache;

        /// <summary>
        /// These fields are skipped by the column-level check and never copied from the caller into
        /// the $set document. LastUpdateDate and LastUpdatedBy are listed because
        /// BuildUpdatableAttributes sets them itself, so caller values can neither override them
        /// nor collide with those dictionary keys.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames =
        {
            "ItemId",
            "RolesAllowedToRead",
            "IdsAllowedToRead",
            "RolesAllowedToWrite",
            "IdsAllowedToWrite",
            "RolesAllowedToUpdate",
            "IdsAllowedToUpdate",
            "RolesAllowedToDelete",
            "IdsAllowedToDelete",
            "CreateDate",
            "CreatedBy",
            "Language",
            "TenantId",
            "LastUpdateDate",
            "LastUpdatedBy"
        };

        public GenericUpdateCommandHandler(IRedisCacheStorage redisCacheStorage,
            IBlocksMongoDbDataContextProvider repository,
            ISecurityContextProvider securityDataProvider,
            IBaseEntityValidator baseEntityValidator,
            IServiceClient zalvalorBus,
            IAssemblyLoaderService assemblyLoaderService,
            IRepository mainRepository, EntityCache entityCache, IConfiguration configuration)
        {
            _redisCacheStorage = redisCacheStorage;
            _securityDataProvider = securityDataProvider;
            _baseEntityValidator = baseEntityValidator;
            _zalvalorBus = zalvalorBus;
            _mongoRepository = repository;
            _repository = mainRepository;
            _assemblyLoaderService = assemblyLoaderService;
            _configuration = configuration;
            this.entityCache = entityCache;
        }

        public async Task<GraphQlCommandResponse> HandleAsync(GenericUpdateCommand command)
        {
            var entityType = _assemblyLoaderService.GetType(command.TypeFullName);
            // Turns the raw JSON into the resolved CLR type, so BuildUpdatableAttributes can read
            // typed property values. The cast requires the type to derive from EntityBase.
            var entityObject = (EntityBase)command.EntityData.ToObject(entityType)!;
            // Validation sees the records matched by the raw command filter, before the row-level
            // and organization conditions are added below.
            var responseValidation = ValidateAllObject(command.EntityData, command.TypeName, command.Filter, entityType);
            if (!responseValidation.IsValid)
            {
                return new GraphQlCommandResponse(responseValidation);
            }

            var authData = _securityDataProvider.GetSecurityContext();

            // The JSON filter is parsed into a BsonDocument and used implicitly as a filter
            // definition, so further conditions can be ANDed onto it.
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);

            //injecting rowleveSecurity filter
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.UpdateRow,authData);


            // Organization scoping applies only when the caller has an OrganizationId and the type
            // name is listed in OrganizationalEntites. For example, an OrganizationId of "A"
            // limits the update to documents whose OrganizationId is "A".
            if (!string.IsNullOrEmpty(authData.OrganizationId))
            {
                var microservicesConfig = await entityCache.Get<MicroservicesConfig>(nameof(MicroservicesConfig), "");
                if (microservicesConfig != null &&
                    microservicesConfig.OrganizationalEntites != null &&
                    microservicesConfig.OrganizationalEntites.Contains(command.TypeName))
                    filter = filter & Builders<BsonDocument>.Filter.Eq("OrganizationId", authData.OrganizationId);
            }


            // A null or empty IncQuery means the update has no $inc part.
            var incQuery = string.IsNullOrEmpty(command.IncQuery)
                ? null
                : BsonSerializer.Deserialize<BsonDocument>(command.IncQuery);

            //check whether user has permission to update
            var clsResponseValidation = await ValidateColumnLevelSecurity(command.TypeName, command.EntityData, authData);
            if (!clsResponseValidation.IsValid)
            {
                return new GraphQlCommandResponse(clsResponseValidation);
            }

            //fields incremented through $inc need the same column permissions as updated fields
            if (incQuery != null)
            {
                var incFields = new JObject();
                foreach (var incFieldName in incQuery.Names)
                {
                    // Permissions are keyed by top-level column, so "Stats.Views" is checked as
                    // "Stats". Repeated roots collapse into one key, and the null value is never
                    // read.
                    incFields[incFieldName.Split('.')[0]] = JValue.CreateNull();
                }

                var incResponseValidation = await ValidateColumnLevelSecurity(command.TypeName, incFields, authData);
                if (!incResponseValidation.IsValid)
                {
                    return new GraphQlCommandResponse(incResponseValidation);
                }
            }

            // Values are taken from the typed entityObject rather than the raw JSON, so
            // MakeUpdatedDocument receives CLR types to convert.
            var updates = BuildUpdatableAttributes(authData, command, entityType, entityObject);

            //Update after validation 
            await DoUpdateBasedOnFilter(command.TypeName, updates, filter, incQuery, entityType, command);

            //Saga is observing this event to update other microservices
            _zalvalorBus.SendToQueue<GraphQlCommandResponse>(_configuration["GraphqlChangeObserverQueueName"],
                CreateChangeObserverEventData(updates, command), authData);
            //Map Graphql Exchange will send requests to other microservices for updating
            //entity define Events will be called
            return _zalvalorBus.SendToExchange<GraphQlCommandResponse>("GraphQlServiceExchange",
                GraphQlDataChangeEventCreator.CreateEventData(command), authData);
        }

        
        /// <summary>
        /// For each stored record matching Filter, the incoming fields are merged with the stored
        /// fields and validated as the entity type. The first failing result is kept; otherwise the
        /// last result is kept. Trace: valid A, invalid B, valid C gives B's result. With no match,
        /// an empty (valid) result is returned.
        /// </summary>
        private ValidationResult ValidateAllObject(JObject EntityData, string TypeName, string Filter, Type entityType)
        {
            ValidationResult responseValidation = new ValidationResult();
            // The collection name is the type name plus "s", so "Order" reads "Orders".
            var collection = _mongoRepository
                                        .GetTenantDataContext()
                                        .GetCollection<BsonDocument>(TypeName + "s");

            var filter = BsonSerializer.Deserialize<BsonDocument>(Filter);
            var records = collection.Find(filter).ToEnumerable();
            bool hasEntity = false;
            foreach (var record in records)
            {


                // Incoming fields are added first, so they win over stored values of the same
                // name.
                IDictionary<string, object> expando = new ExpandoObject();
                foreach (var pair in EntityData)
                {
                    expando.Add(pair.Key, pair.Value);
                }

                JObject storedRecord = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(record.ToDictionary()));
                var entityProperties = typeof(EntityBase).GetProperties();

                foreach (var property in storedRecord)
                {
                    // Stored fields are added only when they are not EntityBase properties and
                    // were not supplied by the caller. _id is renamed to ItemId, so a stored id
                    // fills ItemId unless the caller sent one.
                    if (!entityProperties.Any(p => p.Name == property.Key) && !expando.ContainsKey(property.Key == "_id" ? "ItemId" : property.Key))
                        expando.Add(property.Key == "_id" ? "ItemId" : property.Key, property.Value);
                }
                var entityObject = (EntityBase)JObject.FromObject(expando).ToObject(entityType);
                var result = _baseEntityValidator.IsSatisfiedby(entityObject, TypeName, false);
                // The first record always sets the result; later records replace it only while it
                // is still valid.
                if (!hasEntity)
                {
                    responseValidation = result;
                    hasEntity = true;
                }
                else if (responseValidation.IsValid)
                {
                    responseValidation = result;
                }
            }
            return responseValidation;
        }
        

        /// <summary>
        /// Gives a single failure, stopping at the first denial. The first check is entity-level:
        /// the caller needs a role shared with the entity's Permissions. Then each non-ignored key
        /// in updates must match an attribute whose ColumnName equals the key and whose Permissions
        /// share a caller role.
        /// </summary>
        private async Task<ValidationResult> ValidateColumnLevelSecurity(string entityType, JObject updates,
            SecurityContext authData)
        {
            var validationResult = new ValidationResult();

            var entityPermissionCache =
                await _redisCacheStorage.Get<EntityColumnPermisssion>(entityType, "");
            // Null roles or null entity Permissions are treated as denial, not as open access.
            if (authData.Roles == null || entityPermissionCache.Permissions == null ||
                !entityPermissionCache.Permissions.Any(a =>
                    authData.Roles.Contains(a)))
            {
                validationResult.Errors.Add(new ValidationFailure("Don't have permission to update entity",
                    "Column level security failed"));
                return validationResult;
            }
            
            //validate if update columns are not on restricted column list
            foreach (var propertyInfo in updates)
            {
                if (!UpdateIgnoredPropertyNames.Contains(propertyInfo.Key))
                {
                    // A column with no attribute entry is denied just like one whose roles don't
                    // match.
                    if (!entityPermissionCache.Attributes.Any(a =>
                            a.ColumnName == propertyInfo.Key && a.Permissions !=null && a.Permissions.Any(a => authData.Roles.Contains(a))))
                    {
                        validationResult.Errors.Add(new ValidationFailure(
                            "Don't have permission to update column " + propertyInfo.Key,
                            "Column level security failed"));
                        return validationResult;
                    }
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Starts with the audit stamps, then adds each non-ignored incoming key. A key with no
        /// matching property on the type gets a null value, which is then set to null.
        /// </summary>
        private static Dictionary<string, object> BuildUpdatableAttributes(SecurityContext authData,
            GenericUpdateCommand command, Type entityType,
            object entityObject)
        {
            var updates = new Dictionary<string, object>
            {
                { "LastUpdateDate", DateTime.UtcNow },
                { "LastUpdatedBy", authData.UserId.ToString() }
            };

            foreach (var propertyInfo in command.EntityData)
            {
                if (!UpdateIgnoredPropertyNames.Contains(propertyInfo.Key))
                {
                    var value = entityType.GetProperty(propertyInfo.Key)?.GetValue(entityObject, null);
                    updates.Add(propertyInfo.Key, value);
                }
            }

            return updates;
        }

        /// <summary>
        /// The $set and $inc parts go into one update document, applied with UpdateMany to every
        /// document matching the filter. The returned task is not awaited here; HandleAsync awaits
        /// it.
        /// </summary>
        private Task DoUpdateBasedOnFilter(string entityName, IDictionary<string, object> updates,
            FilterDefinition<BsonDocument>? filter,
            BsonDocument? incQuery, Type entityType, GenericUpdateCommand command)
        {
            var updatedDocument = MakeUpdatedDocument(updates);
            if (incQuery != null)
                updatedDocument.Add("$inc", incQuery);

            var collection = _mongoRepository.GetTenantDataContext()
                .GetCollection<BsonDocument>(entityName + "s");

            // A change log is written only when exactly one document matches; with zero or several
            // matches, the update still runs without a log.
            if (collection.Find(filter).CountDocuments() == 1)
            {
                var entityToUpdate = (EntityBase)BsonSerializer.Deserialize(collection.Find(filter).FirstOrDefault(), entityType);

                var authData = _securityDataProvider.GetSecurityContext();

                // The command's EntityData, deserialized to the entity type, is passed alongside
                // the stored entity, giving the log both the incoming data and the stored state.
                var changeLogBeforeUpdate = ChangeLogs.Updated(authData.TenantId,
                    entityName, entityToUpdate.ItemId,
                    JsonConvert.DeserializeObject(JsonConvert.SerializeObject(command.EntityData), _assemblyLoaderService.GetType(command.TypeFullName)), entityToUpdate,//Before and after update data
                    authData.UserId, authData.Language, entityToUpdate, "Update Operation", "");

                changeLogBeforeUpdate.CommandString = JsonConvert.SerializeObject(command.EntityData);

                // This blocks until the log is saved, so the log exists before UpdateMany starts.
                _repository.SaveAsync<ChangeLogs>(changeLogBeforeUpdate, "ChangeLogs").GetAwaiter().GetResult();
            }

            return collection.UpdateManyAsync(filter, updatedDocument);
        }

        private BsonDocument MakeUpdatedDocument(IDictionary<string, object> updates)
        {
            // The true argument allows duplicate element names, so each update becomes its own
            // "$set" element, e.g. one $set for LastUpdateDate and another for Name.
            BsonDocument updateDocument = new BsonDocument(true);

            foreach (var update in updates)
            {
                BsonDocument parsedObject = new BsonDocument();

                // A null value is written as BSON null, clearing the field.
                if (update.Value == null)
                {
                    parsedObject = new BsonDocument(update.Key, BsonValue.Create(update.Value));
                }
                else
                {
                    var nameSpace = update.Value.GetType().Namespace;
                    var type = update.Value.GetType();
                    // Types outside System namespaces go through ConvertBsonDocument: arrays as a
                    // BsonValue, other objects as a BsonDocument.
                    if (!nameSpace.ToLower().StartsWith("system"))
                    {
                        parsedObject = type.IsArray
                            ? ConvertBsonDocument<BsonValue>(update)
                            : ConvertBsonDocument<BsonDocument>(update);
                    }
                    else
                    {
                        // System.Collections.Generic values such as List<string> become a
                        // BsonArray; other System values such as string, int or DateTime are
                        // wrapped directly.
                        parsedObject = nameSpace == "System.Collections.Generic"
                            ? ConvertBsonDocument<BsonArray>(update)
                            : new BsonDocument(update.Key, BsonValue.Create(update.Value));
                    }
                }

                updateDocument.Add("$set", parsedObject);
            }

            return updateDocument;
        }

        /// <summary>
        /// Reads the "_v" element of the value's BSON form. If that throws for any reason, the
        /// value is serialized to JSON with Newtonsoft and parsed by the BSON serializer as T.
        /// </summary>
        private static BsonDocument ConvertBsonDocument<T>(KeyValuePair<string, object> update) where T : BsonValue
        {
            try
            {
                return new BsonDocument(update.Key, update.Value.ToBsonDocument().AsBsonValue["_v"]);
            }
            catch
            {
                var parsedValue = BsonSerializer.Deserialize<T>(JsonConvert.SerializeObject(update.Value));
                return new BsonDocument(update.Key, parsedValue);
            }
        }

        /// <summary>
        /// Carries the applied field values together with the original filter and increment JSON,
        /// so the observer can match the same documents.
        /// </summary>
        private static EntityUpdated CreateChangeObserverEventData(Dictionary<string, object>? Updates,
            GenericUpdateCommand command)
        {
            return new EntityUpdated
            {
                AfterUpdate = Updates,
                EntityName = command.TypeName,
                EntityFullName = command.TypeFullName,
                Filter = command.Filter,
                IncQuery = command.IncQuery
            };
        }

        /// <summary>
        /// Synchronous entry point; it blocks the calling thread until HandleAsync completes.
        /// </summary>
        public GraphQlCommandResponse Handle(GenericUpdateCommand command)
        {
            return HandleAsync(command).GetAwaiter().GetResult();
        }
    }
}
