/*
 * Runs a MongoDB aggregation over one entity collection and wraps the outcome in a QueryResponse.
 * HandleAsync validates the query and returns early with only ValidationResult set when it fails.
 * Otherwise it builds one match filter from the query JSON, row-level security, an optional
 * IsMarkedToDelete clause and the caller's organization. It then adds unwind, group and sort
 * stages, an optional count and paging.
 */
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;
using ObvaRen.GraphQL.Queries;
using ObvaRen.GraphQL.Validators;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace ObvaRen.GraphQL.QueryHandlers
{
    public class AggregateQueryHandler :
        IQueryHandler<AggregateQuery, object>
    {
        private readonly IBlocksMongoDbDataContextProvider _repository;
        private readonly ISecurityContextProvider _securityDataProvider;
        private readonly AggregateQueryValidator _zalvalorValidator;
        private readonly EntityCache entityCache;

        public AggregateQueryHandler(IBlocksMongoDbDataContextProvider repository, ISecurityContextProvider securityDataProvider, AggregateQueryValidator zalvalorValidator, EntityCache entityCache)
        {
            _repository = repository;
            _securityDataProvider = securityDataProvider;
            _zalvalorValidator = zalvalorValidator;
            this.entityCache = entityCache;
        }

        public async Task<object> HandleAsync(AggregateQuery query)
        {
            var validationResult = await _zalvalorValidator.ValidateAsync(query);
            if (!validationResult.IsValid)
            {
                var errorResponse = new QueryResponse<object>
                {
                    ValidationResult = validationResult
                };

                return errorResponse;
            }

            var response = new QueryResponse<object>();
            // The filter string is parsed as BSON JSON. It and the later security, deletion and
            // organization clauses are joined with & into a single $match.
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(query.Filter);
            FieldDefinition<BsonDocument> unwind = query.Unwind;

            var securityContext = _securityDataProvider.GetSecurityContext();

            filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(filter, PdsActionEnum.Read, securityContext, securityContext.Roles.ToList());
            if (CheckConfigIfFilterIsMarkedToDeleteEnable())
                filter = filter & BsonSerializer.Deserialize<BsonDocument>("{'IsMarkedToDelete' : false}");

            // The organization clause is added only when the caller has an OrganizationId and the
            // cached MicroservicesConfig lists this entity name in OrganizationalEntites.
            // Otherwise results are not narrowed by organization.
            if (!string.IsNullOrEmpty(_securityDataProvider.GetSecurityContext().OrganizationId))
            {
                var config = await entityCache.Get<MicroservicesConfig>(typeof(MicroservicesConfig).Name);

                if (config != null && config.OrganizationalEntites != null && config.OrganizationalEntites.Contains(query.EntityName))
                {
                    filter = filter & Builders<BsonDocument>.Filter.Eq("OrganizationId", _securityDataProvider.GetSecurityContext().OrganizationId);
                }
            }

            // PageNumber is 1-based: PageSize 20 and PageNumber 3 give 20 * 2 = 40 skipped groups.
            int skipCount = query.PageSize * (query.PageNumber - 1);
            // The collection name is the entity name with an s appended, so EntityName Order reads
            // the collection Orders.
            var collection = _repository.GetTenantDataContext()
                        .GetCollection<BsonDocument>(query.EntityName + "s");
            var aggregate = collection.Aggregate().Match(filter);

            if (!string.IsNullOrEmpty(query.Unwind))
            {
                aggregate = aggregate.Unwind(unwind);
            }

            aggregate = aggregate.Group(BsonDocument.Parse(query.Group));

            if (!string.IsNullOrEmpty(query.Sort))
            {

                aggregate = aggregate.Sort(BsonDocument.Parse(query.Sort));

            }

            // The count stage is applied before Skip and Limit, so TotalCount covers every grouped
            // result, not one page. It executes the pipeline separately and yields 0 when nothing
            // matches.
            if (query.ReturnCount)
            {
                response.TotalCount = aggregate.Count().FirstOrDefault()?.Count ?? 0;
            }

            // Paging
            aggregate = aggregate.Skip(skipCount)
                       .Limit(query.PageSize);

            if (query.ReturnData)
            {
                var documents = aggregate.ToList();
                // Select is deferred, so each grouped document becomes an object only when Data is
                // enumerated.
                response.Data = documents.Select(document => BsonSerializer.Deserialize<object>(document));

            }
            response.Success = true;
            return response;

        }

        public object Handle(AggregateQuery query)
        {
            return HandleAsync(query).GetAwaiter().GetResult();
        }

        private bool CheckConfigIfFilterIsMarkedToDeleteEnable()
        {
            var configFilter = Builders<PdsConfig>.Filter.Empty;

            var config = _repository.GetTenantDataContext()
             .GetCollection<PdsConfig>("PdsConfigs").Find(configFilter).FirstOrDefault();
            // True only when a first PdsConfigs document exists and has FilterIsMarkedToDelete
            // set. The collection is queried again on every call.
            return config is { FilterIsMarkedToDelete: true };
        }
    }
}
