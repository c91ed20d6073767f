/*
 * Answers a paged find query over one entity collection and returns typed objects in a
 * QueryResponse. After validation, HandleAsync builds a filter from the query JSON plus an
 * optional IsMarkedToDelete clause, row-level security and an organization clause.
 * InjectColumnLevelSecurity then trims ProjectedFields to the columns the caller's roles may read,
 * and BuildProjection turns them into a projection. For full-text search, a text score is added to
 * both the projection and the sort. Documents are deserialized into the type named by
 * EntityMeta.FullName.
 */
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;
using ObvaRen.GraphQL.Queries;
using ObvaRen.GraphQL.Validators;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace ObvaRen.GraphQL.QueryHandlers
{
    public class GenericMongoQueryHandler :
      IQueryHandler<GenericMongoQuery, object>
    {
        private readonly ISecurityContextProvider _securityDataProvider;
        private readonly IBlocksMongoDbDataContextProvider _mongoRepository;
        private readonly GenericQueryValidator _validator;
        private readonly IAssemblyLoaderService _assemblyLoaderService;
        private readonly IRedisCacheStorage _redisCacheStorage;
        private readonly EntityCache entityCache;

        public GenericMongoQueryHandler(
            IRedisCacheStorage redisCacheStorage,
            ISecurityContextProvider securityDataProvider,
            IBlocksMongoDbDataContextProvider mongoRepository,
            GenericQueryValidator validator,
            IAssemblyLoaderService assemblyLoaderService,
            EntityCache entityCache
        )
        {
            _redisCacheStorage = redisCacheStorage;
            _securityDataProvider = securityDataProvider;
            _mongoRepository = mongoRepository;
            _validator = validator;
            _assemblyLoaderService = assemblyLoaderService;
            this.entityCache = entityCache;
        }

        public async Task<object> HandleAsync(GenericMongoQuery query)
        {
            var validationResult = await _validator.ValidateAsync(query);
            if (!validationResult.IsValid)
            {
                var errorResponse = new QueryResponse<object>
                {
                    ValidationResult = validationResult
                };

                return errorResponse;
            }

            var response = new QueryResponse<object>();

            var collection = _mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(query.TypeName + "s");
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(query.Filter);
            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
                filter = filter & BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");
            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Read, _securityDataProvider.GetSecurityContext(), _securityDataProvider.GetSecurityContext().Roles.ToList());

            if (!string.IsNullOrEmpty(_securityDataProvider.GetSecurityContext().OrganizationId))
            {
                var config = await entityCache.Get<MicroservicesConfig>(typeof(MicroservicesConfig).Name);

                if (config != null && config.OrganizationalEntites != null && config.OrganizationalEntites.Contains(query.TypeName))
                {
                    filter = filter & Builders<BsonDocument>.Filter.Eq("OrganizationId", _securityDataProvider.GetSecurityContext().OrganizationId);
                }
            }

            if (query.ReturnCount)
            {
                // CountDocuments uses the whole filter with no paging, so TotalCount is the number
                // of matches across all pages.
                response.TotalCount = collection.CountDocuments(filter);
            }

            // ProjectedFields is overwritten on the query itself. If the roles permit none of the
            // requested fields, the list ends up empty and the data branch below is skipped, so
            // Data stays null while Success is still true.
            query.ProjectedFields = InjectColumnLevelSecurity(query, _securityDataProvider.GetSecurityContext().Roles.ToList());
            var projection = BuildProjection(query);

            // This must run before Sort is deserialized below, because it rewrites query.Sort to
            // put the text score first.
            if (query.IsFullTextSearch)
            {
                HandleFullTextSearch(query, projection);
            }

            var sort = BsonSerializer.Deserialize<BsonDocument>(query.Sort);
            var findOptions = GetFindOptions(query);

            if (query.ReturnData && query.ProjectedFields.Any())
            {
                var documents = collection.Find(filter, findOptions).Project(projection)
                    .Sort(sort).Skip(query.PageSize * (query.PageNumber - 1))
                    .Limit(query.PageSize).ToEnumerable();
                // The loaded type drives deserialization of each projected document. Select is
                // deferred, so this happens as Data is enumerated.
                var type = _assemblyLoaderService.GetType(query.EntityMeta.FullName);

                response.Data = documents.Select(item => BsonSerializer.Deserialize(item, type));
            }
            response.Success = true;
            return response;
        }

        private static FindOptions GetFindOptions(GenericMongoQuery query)
        {
            // An English collation at secondary strength compares letters without regard to case
            // but still tells accents apart, so Ab and ab sort together.
            if (query.IsCaseInsensitiveSort)
                return new FindOptions()
                {
                    Collation = new Collation("en", strength: CollationStrength.Secondary),
                };
            return new FindOptions();
        }

        private static void HandleFullTextSearch(GenericMongoQuery query, BsonDocument projection)
        {
            // This adds score: {$meta: 'textScore'} to the projection in place, so each returned
            // document carries its relevance score.
            projection.AddRange(new BsonDocument("score", new BsonDocument("$meta", "textScore")));
            // The outer braces of the existing sort are stripped and the score is placed first.
            // For example, {'name': 1} becomes {'score': {$meta: 'textScore'}, 'name': 1}, while
            // {} becomes a sort on score alone.
            query.Sort = query.Sort.Equals("{}") ? "{'score': {$meta: 'textScore'}}" : "{'score': {$meta: 'textScore'}, " + query.Sort.Replace("{", string.Empty).Replace("}", string.Empty) + "}";
        }

        private List<string> InjectColumnLevelSecurity(GenericMongoQuery query, List<string> roles)
        {
            // Column permissions are read from Redis under the type name, blocking on the async
            // call.
            var data = _redisCacheStorage.Get<EntityColumnPermisssion>(query.TypeName, "").GetAwaiter().GetResult();
            if (data.Attributes == null)
            {
                return new List<string>();
            }

            // An attribute counts as permitted when any of its permission entries equals one of
            // the caller's roles. A requested field is then kept, in its original order, only if
            // it equals a permitted ColumnName exactly, including case.
            var permittedFields = data.Attributes
                        .Where(a => a.Permissions != null && a.Permissions.Any(p => roles.Contains(p)))
                        .ToList();

            return query.ProjectedFields
                                .Where(f => permittedFields.Any(p => p.ColumnName == f))
                                .ToList();
        }

        private static BsonDocument BuildProjection(GenericMongoQuery query)
        {
            var projection = new Dictionary<string, int>();

            foreach (string item in query.ProjectedFields)
            {
                // Field names are matched to the entity metadata without regard to case, and First
                // throws when no attribute matches. The metadata's own spelling goes into the
                // projection, with itemid mapped to _id, and a field listed twice makes Add throw.
                var field = query.EntityMeta.AttributeMetas.First(p => p.Name.ToLower() == item.ToLower());
                projection.Add(field.Name.ToLower() == "itemid" ? "_id" : field.Name, 1);
            }

            return new BsonDocument(projection);
        }

        public object Handle(GenericMongoQuery query)
        {
            return HandleAsync(query).GetAwaiter().GetResult();
        }

        private bool CheckConfigIfFilterIsMarkedToDeleteEnable()
        {
            var configFilter = Builders<PdsConfig>.Filter.Empty;

            var config = _mongoRepository.GetTenantDataContext()
             .GetCollection<PdsConfig>("PdsConfigs").Find(configFilter).FirstOrDefault();
            // True only when the tenant's first PdsConfigs document exists and has
            // FilterIsMarkedToDelete set.
            return config is { FilterIsMarkedToDelete: true };
        }
    }
}
