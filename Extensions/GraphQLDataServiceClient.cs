/*
 * Reads and changes entity records stored as MongoDB documents in the current tenant's database.
 * Each read (count, exists, single item, paged query, aggregation) parses the caller's filter JSON
 * into a BsonDocument and passes it through RowLevelSecurityFilterInjection for the Read action,
 * using the current security context and its roles. It then queries the collection named after the
 * entity type plus "s". Query also trims the requested fields to those the caller's roles may see,
 * using column permissions held in the Redis cache. Writes (insert, update, push, pull, delete,
 * permission change) don't touch the database here: they wrap their arguments into command objects
 * for injected handlers and return only the handlers' error messages.
 */
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.GraphQL.Abstractions;
using ObvaRen.GraphQL.CommandHandlers;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MongoDB.Bson;

namespace ObvaRen.GraphQL.Extensions
{
    /// <summary>
    /// Reads query MongoDB directly, while every write only builds a command for its handler and
    /// copies the handler's ErrorMessages into a new Response.
    /// </summary>
    public class GraphQLDataServiceClient : IGraphQLDataServiceClient
    {
        /// <summary>
        /// Holds per-entity column permissions, looked up by the entity's short type name in
        /// InjectColumnLevelSecurity.
        /// </summary>
        private readonly IRedisCacheStorage redisCacheStorage;
        private readonly GenericInsertCommandHandler genericInsertCommandHandler;
        private readonly GenericDeleteCommandHandler genericDeleteCommandHandler;
        private readonly GenericUpdateCommandHandler genericUpdateCommandHandler;
        private readonly GenericPushUpdateCommandHandler genericPushUpdateCommandHandler;
        private readonly GenericPullUpdateCommandHandler genericPullUpdateCommandHandler;
        private readonly ChangeSecurityPermissionCommandHandler changeSecurityPermissionCommandHandler;
        private readonly ISecurityContextProvider securityContextProvider;
        /// <summary>
        /// Supplies the tenant database; every read calls GetTenantDataContext again, so the tenant
        /// is resolved per call rather than kept in a field.
        /// </summary>
        private readonly IBlocksMongoDbDataContextProvider zalvalorMongoDbDataContextProvider;
        private readonly IAssemblyLoaderService assemblyLoaderService;
        public GraphQLDataServiceClient(IRedisCacheStorage redisCacheStorage,
        IAssemblyLoaderService assemblyLoaderService,
            ISecurityContextProvider securityContextProvider,
            GenericInsertCommandHandler genericInsertCommandHandler,
            GenericDeleteCommandHandler genericDeleteCommandHandler,
            GenericUpdateCommandHandler genericUpdateCommandHandler,
            GenericPushUpdateCommandHandler genericPushUpdateCommandHandler,
            GenericPullUpdateCommandHandler genericPullUpdateCommandHandler,
            IBlocksMongoDbDataContextProvider zalvalorMongoDbDataContextProvider,
            ChangeSecurityPermissionCommandHandler changeSecurityPermissionCommandHandler
        )
        {
            this.redisCacheStorage = redisCacheStorage;
            this.assemblyLoaderService = assemblyLoaderService;
            this.securityContextProvider = securityContextProvider;
            this.genericInsertCommandHandler = genericInsertCommandHandler;
            this.genericDeleteCommandHandler = genericDeleteCommandHandler;
            this.genericUpdateCommandHandler = genericUpdateCommandHandler;
            this.genericPushUpdateCommandHandler = genericPushUpdateCommandHandler;
            this.genericPullUpdateCommandHandler = genericPullUpdateCommandHandler;
            this.zalvalorMongoDbDataContextProvider = zalvalorMongoDbDataContextProvider;
            this.changeSecurityPermissionCommandHandler = changeSecurityPermissionCommandHandler;
        }

        /// <summary>
        /// Counts the documents that match the caller's filter once row-level security has been
        /// added, so the count covers only records the caller may read. The filter must be a JSON
        /// document such as {'Status':'Open'}; the returned task comes straight from the driver.
        /// </summary>
        public Task<long> CountAsync<T>(string filter)
        {
            // BsonSerializer turns the JSON text into a BsonDocument, which converts implicitly to
            // a FilterDefinition; malformed text fails here, before any database call.
            FilterDefinition<BsonDocument> filterDefinition = BsonSerializer.Deserialize<BsonDocument>(filter);
            var rlsFiltered = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
             filterDefinition,
              PdsActionEnum.Read,
               securityContextProvider.GetSecurityContext(),
               securityContextProvider.GetSecurityContext().Roles.ToList()
            );

            // Collection names are the short type name plus 's': T = Order reads the 'Orders'
            // collection whatever its namespace.
            var collectionName = $"{typeof(T).Name}s";
            return zalvalorMongoDbDataContextProvider.GetTenantDataContext()
                .GetCollection<BsonDocument>(collectionName).CountDocumentsAsync(rlsFiltered);
        }

        /// <summary>
        /// Find(...).AnyAsync only asks whether at least one readable document matches instead of
        /// counting them all.
        /// </summary>
        public Task<bool> ExistsAsync<T>(string filter)
        {
            FilterDefinition<BsonDocument> filterDefinition = BsonSerializer.Deserialize<BsonDocument>(filter);
            var rlsFiltered = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
            filterDefinition,
            PdsActionEnum.Read,
            securityContextProvider.GetSecurityContext(),
            securityContextProvider.GetSecurityContext().Roles.ToList());

            var collectionName = $"{typeof(T).Name}s";
            return zalvalorMongoDbDataContextProvider.GetTenantDataContext()
                .GetCollection<BsonDocument>(collectionName).Find(rlsFiltered).AnyAsync();
        }

        /// <summary>
        /// The collection name is built from entityName as given, with no type lookup, so it
        /// reaches the same collection as the generic overload only when it equals the short type
        /// name exactly, including case.
        /// </summary>
        public Task<bool> ExistsAsync(string entityName, string filter)
        {
            var collection = zalvalorMongoDbDataContextProvider
                .GetTenantDataContext()
                .GetCollection<BsonDocument>($"{entityName}s");

            FilterDefinition<BsonDocument> filterDefinition = BsonSerializer.Deserialize<BsonDocument>(filter);
            filterDefinition = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                filterDefinition,
                PdsActionEnum.Read,
                securityContextProvider.GetSecurityContext(),
                securityContextProvider.GetSecurityContext().Roles.ToList());

            return collection.Find(filterDefinition).AnyAsync();
        }

        /// <summary>
        /// The record is cast with 'as', so a T that doesn't derive from EntityBase reaches the
        /// handler as a null EntityData. The type names come from the static T, not from the
        /// runtime type of record.
        /// </summary>
        public async Task<Response> InsertAsync<T>(T record)
        {
            var response = await this.genericInsertCommandHandler.HandleAsync(new GenericInsertCommand
            {
                EntityData = record as Genesis.Framework.PDS.Entity.EntityBase,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName
            });
            return new Response
            {
                ErrorMessages = response.ErrorMessages
            };
        }

        public async Task<Response> InsertAsync(object item, string entityName = null)
        {
            // With no entityName the runtime type of item decides, so a derived object goes in
            // under its own type name; with a name, the type comes from the assembly loader and
            // item's own type is ignored.
            var entityType = string.IsNullOrEmpty(entityName) ? item.GetType() : GetEntityType(entityName);
            var response = await this.genericInsertCommandHandler.HandleAsync(new GenericInsertCommand
            {
                EntityData = item as Genesis.Framework.PDS.Entity.EntityBase,
                TypeName = entityType.Name,
                TypeFullName = entityType.FullName
            });
            return new Response
            {
                ErrorMessages = response.ErrorMessages
            };
        }

        /// <summary>
        /// The filter is passed on as the raw string; unlike the read methods, nothing here parses
        /// it or adds a row-level filter.
        /// </summary>
        public async Task<Response> DeleteAsync<T>(string filter)
        {
            var response = await this.genericDeleteCommandHandler.HandleAsync(new GenericDeleteCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName
            });
            return new Response
            {
                ErrorMessages = response.ErrorMessages
            };
        }

        /// <summary>
        /// Builds a MongoDB projection as JSON, with each field set to 1. A field named itemid in
        /// any case also adds _id: ['ItemId','Name'] gives {'_id':1,'ItemId':1,'Name':1}.
        /// Dictionary.Add throws ArgumentException on a repeated key, so a duplicate field name, or
        /// two spellings such as 'ItemId' and 'itemId', make this throw.
        /// </summary>
        private static string BuildProjection(IEnumerable<string> projectedFields)
        {
            var projectionObject = new Dictionary<string, int>();

            foreach (var field in projectedFields)
            {
                if (field.Equals("itemid", StringComparison.InvariantCultureIgnoreCase))
                    projectionObject.Add("_id", 1);
                projectionObject.Add(field, 1);
            }

            return JsonConvert.SerializeObject(projectionObject);
        }

        public async Task<Response> UpdateAsync<T>(IDictionary<string, object> updates, string filter)
        {
            // Only non-null values go into the update document, so a null in updates can't send a
            // null; that key is left out. An empty or all-null dictionary sends an empty JObject.
            var builder = new JObject();
            foreach (var update in updates)
            {
                if (update.Value != null)
                    builder.Add(update.Key, JToken.FromObject(update.Value));
            }

            var responses = await this.genericUpdateCommandHandler.HandleAsync(new GenericUpdateCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName,
                EntityData = builder
            });

            return new Response
            {
                ErrorMessages = responses.ErrorMessages
            };
        }

        /// <summary>
        /// Works like the generic overload, but the entity type comes from
        /// GetEntityType(entityName), resolved after the update document is built.
        /// </summary>
        public async Task<Response> UpdateAsync(string entityName, IDictionary<string, object> updates, string filter)
        {
            var builder = new JObject();
            foreach (var update in updates)
            {
                if (update.Value != null)
                    builder.Add(update.Key, JToken.FromObject(update.Value));
            }

            var entityType = GetEntityType(entityName);
            var responses = await this.genericUpdateCommandHandler.HandleAsync(new GenericUpdateCommand
            {
                Filter = filter,
                TypeName = entityType.Name,
                TypeFullName = entityType.FullName,
                EntityData = builder
            });

            return new Response
            {
                ErrorMessages = responses.ErrorMessages
            };
        }

        /// <summary>
        /// Builds the update document like UpdateAsync and forwards the three raw query strings
        /// (update, push, array filter) unchanged in the push command.
        /// </summary>
        public async Task<Response> PushUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter)
        {
            var builder = new JObject();
            foreach (var update in updates)
            {
                if (update.Value != null)
                    builder.Add(update.Key, JToken.FromObject(update.Value));
            }

            var responses = await this.genericPushUpdateCommandHandler.HandleAsync(new GenericPushUpdateCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName,
                EntityData = builder,
                UpdateQuery = UpdateQuery,
                PushQuery = PushQuery,
                ArrayFilter = ArrayFilter
            });

            return new Response
            {
                ErrorMessages = responses.ErrorMessages
            };
        }

        /// <summary>
        /// Mirrors PushUpdateAsync but goes to the pull handler; the pull command uses the same
        /// property names, so the PushQuery argument fills its PushQuery property.
        /// </summary>
        public async Task<Response> PullUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter)
        {
            var builder = new JObject();
            foreach (var update in updates)
            {
                if (update.Value != null)
                    builder.Add(update.Key, JToken.FromObject(update.Value));
            }

            var responses = await this.genericPullUpdateCommandHandler.HandleAsync(new GenericPullUpdateCommand
            {
                Filter = filter,
                TypeName = typeof(T).Name,
                TypeFullName = typeof(T).FullName,
                EntityData = builder,
                UpdateQuery = UpdateQuery,
                PushQuery = PushQuery,
                ArrayFilter = ArrayFilter
            });

            return new Response
            {
                ErrorMessages = responses.ErrorMessages
            };
        }

        /// <summary>
        /// Keeps only requested fields whose name exactly equals (case-sensitive) a ColumnName
        /// whose Permissions hold at least one of the caller's roles. Example: roles ['Admin'],
        /// attributes Name→['Admin'] and Salary→['HR']; fields ['Name','Salary'] give ['Name'].
        /// When the cached entry has no Attributes, the result is empty.
        /// </summary>
        private IEnumerable<string> InjectColumnLevelSecurity<T>(IEnumerable<string> projectedFields, List<string> roles)
        {
            // The async cache lookup is blocked on with GetAwaiter().GetResult() so this method
            // and Query stay synchronous; the key is the entity's short type name.
            var securityData = this.redisCacheStorage.Get<EntityColumnPermisssion>(typeof(T).Name, "").GetAwaiter().GetResult();
            if (securityData.Attributes == null)
                return new List<string>();

            var permittedFields = securityData.Attributes
                                  .Where(a => a.Permissions != null && a.Permissions.Any(p => roles.Contains(p)));

            // The result is lazy and re-runs the filter each time it is enumerated; Query
            // enumerates it twice, first for Any and then in BuildProjection.
            return projectedFields.Where(f => permittedFields.Any(p => p.ColumnName == f));
        }

        /// <summary>
        /// Returns one page of T, with pageNumber counted from 1. Rows pass row-level security, and
        /// only the fields that column security allows are read, each projected document then being
        /// deserialized into T.
        /// </summary>
        public IEnumerable<T> Query<T>(IEnumerable<string> fields, string filter, string sort, int pageNumber, int pageSize)
        {
            var collection = this.zalvalorMongoDbDataContextProvider.GetTenantDataContext().GetCollection<BsonDocument>(
                $"{typeof(T).Name}s"
                );
            FilterDefinition<BsonDocument> filterDefinition = BsonSerializer.Deserialize<BsonDocument>(filter);
            var rlsFiltered = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
              filterDefinition,
              PdsActionEnum.Read,
               securityContextProvider.GetSecurityContext(),
               securityContextProvider.GetSecurityContext().Roles.ToList()
            );

            // The sort text must be a JSON document such as {'Name':1}; unlike AggregateQuery,
            // there is no check for an empty sort here.
            var sortDefinition = BsonSerializer.Deserialize<BsonDocument>(sort);
            var projection = this.InjectColumnLevelSecurity<T>(fields, securityContextProvider.GetSecurityContext().Roles.ToList());
            // With no permitted field there is nothing to read: an empty projection would return
            // every field.
            if (!projection.Any())
                return Enumerable.Empty<T>();
            // The projection JSON converts implicitly to a ProjectionDefinition, so Project
            // returns only the permitted fields, plus _id when itemid was asked for.
            var projectionQuery = BuildProjection(projection);

            // Sort runs before Skip and Limit, so paging walks the sorted order: page 3 with
            // pageSize 20 skips 40 documents and returns at most 20.
            return collection.Find(rlsFiltered)
                .Project(projectionQuery)
                .Sort(sortDefinition)
                .Skip(pageSize * (pageNumber - 1))
                .Limit(pageSize)
                .ToEnumerable().Select(item => BsonSerializer.Deserialize<T>(item));
        }

        /// <summary>
        /// Runs a match-then-group pipeline and returns one page of the groups. Row-level security
        /// sits in the match stage, so grouping sees only readable rows. The group stage is the
        /// caller's JSON, for example {'_id':'$Status','count':{'$sum':1}}. Each output document is
        /// deserialized as T, so T must fit the group's output shape rather than the stored entity.
        /// </summary>
        public IEnumerable<T> AggregateQuery<T>(IEnumerable<string> fields, string filter, string group, string sort, int pageNumber, int pageSize)
        {
            FilterDefinition<BsonDocument> filterDefinition = BsonSerializer.Deserialize<BsonDocument>(filter);
            // The security context is fetched once and reused for both the context and the roles
            // arguments.
            var securityContext = securityContextProvider.GetSecurityContext();
            var rlsFiltered = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
              filterDefinition,
              PdsActionEnum.Read,
              securityContext,
              securityContext.Roles.ToList()
            );

            // Uses the same 1-based paging as Query: pageNumber 2 with pageSize 10 skips 10
            // groups.
            var skip = pageSize * (pageNumber - 1);
            var aggregation = zalvalorMongoDbDataContextProvider.GetTenantDataContext()
                                                        .GetCollection<BsonDocument>($"{typeof(T).Name}s")
                                                        .Aggregate()
                                                        .Match(rlsFiltered)
                                                        .Group(BsonDocument.Parse(group));
            // Sort comes after Group, so its keys must name group output fields such as _id or an
            // accumulator; a null or empty sort leaves the groups in whatever order the group
            // stage returns them.
            if (!string.IsNullOrEmpty(sort))
                aggregation = aggregation.Sort(BsonDocument.Parse(sort));

            aggregation = aggregation.Skip(skip).Limit(pageSize);

            return aggregation.ToEnumerable().Select(document => BsonSerializer.Deserialize<T>(document));
        }

        /// <summary>
        /// Every collection argument is materialized with ToArray, so none of them may be null.
        /// The entity comes from T, and the filter selects the records in its collection.
        /// </summary>
        public async Task<Response> ChangeSecurityPermissionAsync<T>(
          IEnumerable<string> idsAllowedToDelete,
          IEnumerable<string> idsAllowedToRead,
          IEnumerable<string> idsAllowedToUpdate,
          IEnumerable<string> rolesAllowedToDelete,
          IEnumerable<string> rolesAllowedToRead,
          IEnumerable<string> rolesAllowedToUpdate,
          string filter,
          string referenceId,
          bool isArchiveRequired
        )
        {
            // The entity is named from T's short and full names, referenceId and isArchiveRequired
            // pass through unchanged, and only the handler's ErrorMessages come back to the
            // caller.
            var response = await this.changeSecurityPermissionCommandHandler.HandleAsync(new ChangeSecurityPermissionCommand
            {
                EntityFullName = typeof(T).FullName,
                EntityName = typeof(T).Name,
                Filter = filter,
                IdsAllowedToDelete = idsAllowedToDelete.ToArray(),
                IdsAllowedToRead = idsAllowedToRead.ToArray(),
                IdsAllowedToUpdate = idsAllowedToUpdate.ToArray(),
                IsArchiveRequired = isArchiveRequired,
                ReferenceId = referenceId,
                RolesAllowedToDelete = rolesAllowedToDelete.ToArray(),
                RolesAllowedToRead = rolesAllowedToRead.ToArray(),
                RolesAllowedToUpdate = rolesAllowedToUpdate.ToArray()
            });

            return new Response
            {
                ErrorMessages = response.ErrorMessages
            };
        }

        /// <summary>
        /// Resolves an entity name to its Type through the assembly loader; the name-based insert,
        /// update and GetItem overloads all go through here.
        /// </summary>
        public Type GetEntityType(string entityName)
        {
            return assemblyLoaderService.GetEntityType(entityName);
        }

        /// <summary>
        /// Returns a matching document the caller may read, or default(T) (null for reference
        /// types) when none matches. The whole document is read; no column projection is applied
        /// here, unlike Query.
        /// </summary>
        public async Task<T> GetItem<T>(string filter)
        {
            var collection = this.zalvalorMongoDbDataContextProvider
                    .GetTenantDataContext()
                    .GetCollection<BsonDocument>($"{typeof(T).Name}s");

            FilterDefinition<BsonDocument> filterDefinition = BsonSerializer.Deserialize<BsonDocument>(filter);
            filterDefinition = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                filterDefinition,
                PdsActionEnum.Read,
                securityContextProvider.GetSecurityContext(),
                securityContextProvider.GetSecurityContext().Roles.ToList());

            var result = await collection.Find(filterDefinition).FirstOrDefaultAsync();
            return result == null ? default : BsonSerializer.Deserialize<T>(result);
        }

        /// <summary>
        /// The collection name comes from entityName plus 's' while the deserialization type comes
        /// from the assembly loader, so both must refer to the same entity. The result is an object
        /// of the resolved type, or null when nothing matches.
        /// </summary>
        public async Task<object> GetItem(string entityName, string filter)
        {
            var collection = this.zalvalorMongoDbDataContextProvider
                    .GetTenantDataContext()
                    .GetCollection<BsonDocument>($"{entityName}s");

            FilterDefinition<BsonDocument> filterDefinition = BsonSerializer.Deserialize<BsonDocument>(filter);
            filterDefinition = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(
                filterDefinition,
                PdsActionEnum.Read,
                securityContextProvider.GetSecurityContext(),
                securityContextProvider.GetSecurityContext().Roles.ToList());

            var result = await collection.Find(filterDefinition).FirstOrDefaultAsync();
            var assemblyType = GetEntityType(entityName);
            return result == null ? null : BsonSerializer.Deserialize(result, assemblyType);
        }
    }
}
