/*
 * Applies one client update to every stored entity that matches a JSON filter in a tenant MongoDB
 * collection, then publishes a change event. HandleAsync resolves the CLR type, validates each
 * matching stored record merged with the incoming data, and narrows the filter with row-level
 * security and, for organizational entities, the caller's OrganizationId. It then checks column
 * permissions for the entity data and for the raw update and push queries. Only then does it build
 * one update document of $set/$addToSet entries plus optional $set and $push parts and run
 * UpdateMany. Any failed check returns early, before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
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
    /// <summary>
    /// Command handler for GenericPushUpdateCommand; collaborators are injected and exposed as
    /// settable properties, with the entity cache kept private.
    /// </summary>
    public class GenericPushUpdateCommandHandler : ICommandHandler<GenericPushUpdateCommand, GraphQlCommandResponse>
    {
        /// <summary>
        /// Read only to fetch MicroservicesConfig for the organization scoping step in HandleAsync.
        /// </summary>
        private readonly EntityCache entityCache;

	    public GenericPushUpdateCommandHandler(IRedisCacheStorage redisCacheStorage, IBlocksMongoDbDataContextProvider repository, ISecurityContextProvider securityDataProvider, IBaseEntityValidator baseEntityValidator, RowLevelSecurityValidator rowLevelSecurityValidator, IServiceClient zalvalorBus, IAssemblyLoaderService assemblyLoaderService, EntityCache entityCache)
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

        public ISecurityContextProvider SecurityDataProvider { get; set; }
        public IBaseEntityValidator BaseEntityValidator { get; set; }
        public RowLevelSecurityValidator RowLevelSecurityValidator { get; set; }
        public IServiceClient ZalvalorBus { get; set; }
        public IBlocksMongoDbDataContextProvider MongoRepository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }

        public async Task<GraphQlCommandResponse> HandleAsync(GenericPushUpdateCommand command)
        {
            var entityType = AssemblyLoaderService.GetType(command.TypeFullName);
            // The typed object is built here because BuildUpdatableAttributes later reads its
            // property values by reflection.
            var entityObject = (EntityBase)command.EntityData.ToObject(entityType);

            // Validation uses the filter as sent, before row-level and organization conditions are
            // added to it below.
            var responseValidation = ValidateAllObject(command.EntityData, command.TypeName, command.Filter, entityType);
            if (!responseValidation.IsValid)
            {
                return new GraphQlCommandResponse(responseValidation);
            }

            var authData = SecurityDataProvider.GetSecurityContext();

            // The JSON filter string becomes a BsonDocument, which converts implicitly to a
            // FilterDefinition so it can be combined with the security conditions.
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Update, authData);

            // Organization scoping applies only when the caller has an OrganizationId and the
            // config lists this type name in OrganizationalEntites; otherwise the filter is left
            // as it is.
            if (!string.IsNullOrEmpty(authData.OrganizationId))
            {
                var microservicesConfig = await entityCache.Get<MicroservicesConfig>(nameof(MicroservicesConfig), "");
                if (microservicesConfig != null && microservicesConfig.OrganizationalEntites != null && microservicesConfig.OrganizationalEntites.Contains(command.TypeName))
                {
                    filter = filter & Builders<BsonDocument>.Filter.Eq("OrganizationId", authData.OrganizationId);
                }
            }

            // Entity-data columns are checked first, then the field names used by UpdateQuery and
            // PushQuery; each check stops at its first failure.
            var columnSecurityValidation = await ValidateColumnLevelSecurity(command.TypeName, command.EntityData, authData);
            if (!columnSecurityValidation.IsValid) return new GraphQlCommandResponse(columnSecurityValidation);

            var queryColumnSecurityValidation = await ValidateQueryColumnLevelSecurity(command.TypeName, authData, command.UpdateQuery, command.PushQuery);
            if (!queryColumnSecurityValidation.IsValid) return new GraphQlCommandResponse(queryColumnSecurityValidation);

            var updates = BuildUpdatableAttributes(authData, command, entityType, entityObject);

            // The write is awaited before the event is sent, so the event follows a completed
            // UpdateMany.
            await DoUpdateBasedOnFilter(command, updates, filter);

            return ZalvalorBus.SendToExchange<GraphQlCommandResponse>("GraphQlServiceExchange", CreateEventData(command), authData);
        }

        /// <summary>
        /// Merges the incoming fields with each stored record matched by the filter and validates
        /// the result. Incoming values win, and stored fields fill only the gaps. When no record
        /// matches, the empty ValidationResult is returned and counts as valid.
        /// </summary>
        private ValidationResult ValidateAllObject(JObject EntityData, string TypeName, string Filter, Type entityType)
        {
            ValidationResult validationResult = new ValidationResult();
            // Collection names are the type name plus "s", e.g. "Order" becomes "Orders";
            // DoUpdateBasedOnFilter uses the same rule.
            var collection = MongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(TypeName + "s");
            var filter = BsonSerializer.Deserialize<BsonDocument>(Filter);
            var records = collection.Find(filter).ToEnumerable();
            var resultCount = 0;
            foreach (var record in records)
            {
                IDictionary<string, object> expando = new System.Dynamic.ExpandoObject();

                foreach (var pair in EntityData)
                {
                    expando.Add(pair.Key, pair.Value);
                }

                // Round-trips the BSON dictionary through JSON so stored fields can be enumerated
                // as JTokens, like the incoming data.
                var storedRecord = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(record.ToDictionary()));
                PropertyInfo[] entityProperties = typeof(EntityBase).GetProperties();
                foreach (var property in storedRecord)
                {
                    // EntityBase properties are skipped by their stored name. "_id" is not one of
                    // them, so it is added as ItemId unless the incoming data already has ItemId.
                    if (entityProperties.Any(p => p.Name == property.Key) == false && !expando.ContainsKey(property.Key == "_id" ? "ItemId" : property.Key))
                    {
                        expando.Add(property.Key == "_id" ? "ItemId" : property.Key, property.Value);
                    }
                }

                var entityObject = (EntityBase)JObject.FromObject(expando).ToObject(entityType);

                var entityValidation = BaseEntityValidator.IsSatisfiedby(entityObject, TypeName, false);

                // Keeps the first invalid result. With three records where the second fails,
                // record 1 sets the result, record 2 replaces it, and record 3 leaves it. If all
                // pass, the last result is returned.
                if (resultCount++ == 0)
                {
                    validationResult = entityValidation;
                }
                else
                {
                    validationResult = validationResult.IsValid == false ? validationResult : entityValidation;
                }

            }
            return validationResult;
        }

        /// <summary>
        /// Audit, ownership and permission fields that entity data may never overwrite. Column
        /// checks on entity data skip them, but the query column check rejects them.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames = { "ItemId", "RolesAllowedToRead", "IdsAllowedToRead", "RolesAllowedToWrite",
                "IdsAllowedToWrite", "RolesAllowedToUpdate", "IdsAllowedToUpdate", "RolesAllowedToDelete", "IdsAllowedToDelete",
                "CreateDate", "CreatedBy", "Language", "TenantId","LastUpdateDate", "LastUpdatedBy" };

        /// <summary>
        /// Two-level check against the Redis permission entry keyed by type name. First, one of the
        /// entity-level roles must be among the caller's roles. Then every non-ignored key in the
        /// data needs an attribute with that exact ColumnName granting one of those roles.
        /// </summary>
        private async Task<ValidationResult> ValidateColumnLevelSecurity(string entityType, JObject updates, SecurityContext authData)
        {
            var validationResult = new ValidationResult();
            var cache = await RedisCacheStorage.Get<EntityColumnPermisssion>(entityType, "");

            // A missing role list or missing entity permissions fails the whole update with a
            // single error.
            if (authData.Roles == null || cache.Permissions == null || !cache.Permissions.Any(authData.Roles.Contains))
            {
                validationResult.Errors.Add(new ValidationFailure("Don't have permission to update entity", "Column level security failed"));
                return validationResult;
            }

            foreach (var propertyInfo in updates)
            {
                if (UpdateIgnoredPropertyNames.Contains(propertyInfo.Key)) continue;

                if (!cache.Attributes.Any(a => a.ColumnName == propertyInfo.Key && a.Permissions != null && a.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure("Don't have permission to update column " + propertyInfo.Key, "Column level security failed"));
                    // Returns on the first forbidden column, so at most one column error is
                    // reported.
                    return validationResult;
                }
            }
            
            return validationResult;
        }

        /// <summary>
        /// Receives UpdateQuery and PushQuery through params. It collects their top-level field
        /// names and reduces each to its first path segment, e.g. "Items.$.Qty" becomes "Items".
        /// </summary>
        private async Task<ValidationResult> ValidateQueryColumnLevelSecurity(string entityType, SecurityContext authData, params string[] queries)
        {
            var validationResult = new ValidationResult();
            var columnNames = queries
                .Where(q => !string.IsNullOrWhiteSpace(q))
                .SelectMany(q => BsonSerializer.Deserialize<BsonDocument>(q).Names)
                .Select(n => n.Split('.')[0])
                .Distinct()
                .ToList();

            // When both queries are blank there is nothing to check, and Redis is not read.
            if (!columnNames.Any()) return validationResult;

            var cache = await RedisCacheStorage.Get<EntityColumnPermisssion>(entityType, "");

            if (authData.Roles == null || cache.Permissions == null || !cache.Permissions.Any(authData.Roles.Contains))
            {
                validationResult.Errors.Add(new ValidationFailure("Don't have permission to update entity", "Column level security failed"));
                return validationResult;
            }

            foreach (var columnName in columnNames)
            {
                // Unlike the entity-data check, _id and the ignored names are refused here rather
                // than skipped.
                if (columnName == "_id" || UpdateIgnoredPropertyNames.Contains(columnName)
                    || !cache.Attributes.Any(a => a.ColumnName == columnName && a.Permissions != null && a.Permissions.Any(p => authData.Roles.Contains(p))))
                {
                    validationResult.Errors.Add(new ValidationFailure("Don't have permission to update column " + columnName, "Column level security failed"));
                    return validationResult;
                }
            }

            return validationResult;
        }
        /// <summary>
        /// Always stamps LastUpdateDate in UTC and LastUpdatedBy. Every other non-ignored key takes
        /// its value from the typed entity object, so values carry CLR types, not JTokens.
        /// </summary>
        private static Dictionary<string, object> BuildUpdatableAttributes(SecurityContext authData, GenericPushUpdateCommand command, Type entityType, object entityObject)
        {
            var updates = new Dictionary<string, object>
            {
                { "LastUpdateDate", DateTime.UtcNow },
                { "LastUpdatedBy", authData.UserId.ToString() }
            };
            foreach (var propertyInfo in command.EntityData)
            {
                if (UpdateIgnoredPropertyNames.Contains(propertyInfo.Key)) continue;
                // A key with no matching property on the entity type yields a null value, which is
                // later written as BSON null.
                var value = entityType.GetProperty(propertyInfo.Key)?.GetValue(entityObject, null);
                updates.Add(propertyInfo.Key, value);
            }

            return updates;
        }

        /// <summary>
        /// Combines the attribute entries with an extra "$set" from UpdateQuery and a "$push" from
        /// PushQuery in one document that allows duplicate operator names. The task is returned
        /// without awaiting.
        /// </summary>
        private Task DoUpdateBasedOnFilter(GenericPushUpdateCommand command, IDictionary<string, object> updates, FilterDefinition<BsonDocument> filter)
        {
            var mongoQuery = MakeUpdatedDocument(updates);

            var hasArrayFilter = !string.IsNullOrWhiteSpace(command.ArrayFilter);

            if (!string.IsNullOrWhiteSpace(command.UpdateQuery))
            {
                mongoQuery.Add("$set", MakeUpdateQueryBsonDocument(command.UpdateQuery, command.TypeFullName, hasArrayFilter));
            }
            if (!string.IsNullOrWhiteSpace(command.PushQuery))
            {
                mongoQuery.Add("$push", MakePushQueryBsonDocument(command.PushQuery, command.TypeFullName, hasArrayFilter));
            }

            var collection = MongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(command.TypeName + "s");

            // ArrayFilter is a single JSON document that becomes the only array filter. With it,
            // both queries are passed through untyped by the two Make methods.
            if (hasArrayFilter)
            {
                var arrayFilters = new List<ArrayFilterDefinition>()
                {
                    new BsonDocumentArrayFilterDefinition<BsonDocument>(BsonSerializer.Deserialize<BsonDocument>(command.ArrayFilter))
                };

                var updateOption = new UpdateOptions();
                updateOption.ArrayFilters = arrayFilters;

                return collection.UpdateManyAsync(filter, mongoQuery, updateOption);
            }

            return collection.UpdateManyAsync(filter, mongoQuery);
        }

        /// <summary>
        /// Without an array filter, types positional keys through the entity model. For example,
        /// {"Items.$.Qty":5} becomes {"Items":[{"Qty":5}]}, is deserialized into the entity type,
        /// and its first element is serialized back and renamed to "Items.$.Qty".
        /// </summary>
        private BsonDocument MakeUpdateQueryBsonDocument(string query, string typeFullName, bool hasArrayFilter)
        {
            if (hasArrayFilter)
            {
                return BsonSerializer.Deserialize<BsonDocument>(query);
            }

            try
            {
                var entityType = AssemblyLoaderService.GetType(typeFullName);

                var obj = JObject.Parse(query);
                var elementFields = new Dictionary<string, Object>();
                var objectName = string.Empty;

                foreach (var item in obj)
                {
                    // Only keys containing ".$." take part. When none do, objectName stays empty,
                    // the element lookup below fails, and the catch returns the raw query.
                    if (item.Value != null && item.Key.Contains(".$."))
                    {
                        var items = item.Key.Split(".$.");
                        objectName = items[0];
                        elementFields.Add(items[1], item.Value);
                    }
                }

                var typeWiseQuery = new Dictionary<string, IEnumerable<Dictionary<string, object>>>();
                typeWiseQuery.Add(objectName, new Dictionary<string, object>[] { elementFields });
                var typeValue = JObject.Parse(JsonConvert.SerializeObject(typeWiseQuery));
                var result = typeValue.ToObject(entityType);
                var elementDocument = new BsonDocument(allowDuplicateNames: true);

                foreach (var prop in typeValue)
                {
                    elementDocument = ((IEnumerable<object>)entityType.GetProperty(prop.Key).GetValue(result)).FirstOrDefault().ToBsonDocument();
                    // Removes the type discriminator so it is not written into the stored element.
                    elementDocument.Remove("_t");
                }

                foreach (var item in elementFields.Keys)
                {
                    if (!elementDocument.Contains(".$."))
                    {
                        if (elementDocument.Contains(item))
                        {
                            elementDocument.Add(objectName + ".$." + item, elementDocument.GetValue(item));
                        }

                        elementDocument.Remove(item);
                    }
                }

                // Falls back to the raw query when typing produced no fields.
                return elementDocument.Any() ? elementDocument : BsonSerializer.Deserialize<BsonDocument>(query);
            }
            catch
            {
                return BsonSerializer.Deserialize<BsonDocument>(query);
            }
        }

        /// <summary>
        /// Types each pushed value through the entity model. For example,
        /// {"Items":{"_id":"a","Qty":2}} is wrapped as {"Items":[{"ItemId":"a","Qty":2}]},
        /// deserialized into the entity type, and its first element becomes the value pushed under
        /// "Items".
        /// </summary>
        private BsonDocument MakePushQueryBsonDocument(string query, string typeFullName, bool hasArrayFilter)
        {
            if (hasArrayFilter)
            {
                return BsonSerializer.Deserialize<BsonDocument>(query);
            }

            try
            {
                var entityType = AssemblyLoaderService.GetType(typeFullName);

                var obj = JObject.Parse(query);
                // Renames _id to ItemId at every depth so the identifier binds to the entity
                // property during deserialization.
                foreach (var idProperty in obj.Descendants().OfType<JProperty>().Where(p => p.Name == "_id").ToList())
                    idProperty.Replace(new JProperty("ItemId", idProperty.Value));
                var typeWiseQuery = new Dictionary<string, object>();

                foreach (var item in obj)
                {
                    // A JToken enumerates its children, so this one-element array serializes as a
                    // JSON array holding the original value.
                    typeWiseQuery.Add(item.Key, new IEnumerable<object>[] { item.Value });
                }

                var typeValue = JObject.Parse(JsonConvert.SerializeObject(typeWiseQuery));
                var result = typeValue.ToObject(entityType);
                var doc = new BsonDocument(allowDuplicateNames: true);

                foreach (var prop in typeValue)
                {
                    var elementDocument = ((IEnumerable<object>)entityType.GetProperty(prop.Key).GetValue(result)).FirstOrDefault().ToBsonDocument();
                    elementDocument.Remove("_t");

                    doc.Add(prop.Key, elementDocument);
                }

                return doc.Any() ? doc : BsonSerializer.Deserialize<BsonDocument>(query);
            }
            catch
            {
                return BsonSerializer.Deserialize<BsonDocument>(query);
            }
        }

        /// <summary>
        /// Builds one operator element per update entry. Types outside System namespaces go under
        /// $set as a converted document, System.Collections.Generic types go under $addToSet with
        /// $each, and arrays go under $addToSet with $each except "Tags", which is set whole. All
        /// other values go under $set.
        /// </summary>
        private BsonDocument MakeUpdatedDocument(IDictionary<string, object> updates)
        {
            var doc = new BsonDocument(allowDuplicateNames: true);

            foreach (var update in updates)
            {
                string nameSpace = update.Value == null ? null : update.Value.GetType().Namespace;
                Type type = update.Value == null ? null : update.Value.GetType();
                BsonDocument setDocument = new BsonDocument();

                var isCollection = update.Value != null && type != null && type.IsArray;

                // The namespace test is case-insensitive, so DateTime, Guid and string all take
                // the BsonValue.Create branch below.
                if (nameSpace != null && !nameSpace.ToLower().StartsWith("system"))
                {
                    setDocument = ConvertBsonDocument<BsonDocument>(update);

                }
                else if (nameSpace == "System.Collections.Generic")
                {
                    isCollection = true;
                    setDocument = ConvertBsonDocument<BsonArray>(update, isCollection);
                }
                else
                {
                    // For example, ("Name","A") gives {"$set":{"Name":"A"}}, and ("Codes",
                    // new[]{"x"}) gives {"$addToSet":{"Codes":{"$each":["x"]}}}.
                    var updateValue = update.Value != null ? BsonValue.Create(update.Value) : BsonNull.Value;

                    setDocument = (isCollection && update.Key != "Tags") ? new BsonDocument(update.Key, new BsonDocument("$each", updateValue)) : new BsonDocument(update.Key, updateValue);
                }

                doc.Add((isCollection && update.Key != "Tags") ? "$addToSet" : "$set", setDocument);
            }

            return doc;
        }

        /// <summary>
        /// First tries the "_v" element of the value's BSON form. If that throws, it round-trips
        /// the value through JSON and reads it as T: BsonDocument for objects, BsonArray for
        /// generic collections.
        /// </summary>
        private static BsonDocument ConvertBsonDocument<T>(KeyValuePair<string, object> update, bool isCollection = false) where T : BsonValue
        {
            try
            {
                return isCollection ? new BsonDocument(update.Key, new BsonDocument("$each", update.Value.ToBsonDocument().AsBsonValue["_v"]
                    )) : new BsonDocument(update.Key, update.Value.ToBsonDocument().AsBsonValue["_v"]);
            }
            catch
            {
                var data = BsonSerializer.Deserialize<T>(JsonConvert.SerializeObject(update.Value));
                return isCollection ? new BsonDocument(update.Key, new BsonDocument("$each", data)) : new BsonDocument(update.Key, data);
            }
        }

        /// <summary>
        /// The event type is the type name plus ".Updated", e.g. "Order.Updated", and its payload
        /// is the whole command serialized as JSON.
        /// </summary>
        private GraphQlDataChangeEvent CreateEventData(GenericPushUpdateCommand command)
        {
            return new GraphQlDataChangeEvent
            {
                EventType = command.TypeName + ".Updated",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command)
            };
        }

        /// <summary>
        /// Synchronous entry point that blocks on HandleAsync until it completes.
        /// </summary>
        public GraphQlCommandResponse Handle(GenericPushUpdateCommand command)
        {
            return HandleAsync(command).GetAwaiter().GetResult();
        }
    }
}
