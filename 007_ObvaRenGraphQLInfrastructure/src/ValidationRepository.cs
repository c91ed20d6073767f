using MongoDB.Bson;
using MongoDB.Driver;
using ObvaRen.Genesis.Framework.Infrastructure;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class ValidationRepository : IValidationRepository
    {
        private readonly IBlocksMongoDbDataContextProvider mongoRepository;

        public ValidationRepository(IBlocksMongoDbDataContextProvider mongoRepository)
        {
            this.mongoRepository = mongoRepository;
        }

        public object GetItemById(string itemId, string entityName)
        {
            return Collection(entityName).Find(Builders<BsonDocument>.Filter.Eq("_id", itemId)).FirstOrDefault();
        }

        public bool EntityExistsWithUpdatePermission(string entityName, string itemId, string userId, string[] roles)
        {
            var filter = Builders<BsonDocument>.Filter;
            return Collection(entityName).Find(filter.Eq("_id", itemId)
                & filter.Or(filter.AnyEq("IdsAllowedToUpdate", userId), filter.AnyIn("RolesAllowedToUpdate", roles))).Any();
        }

        private IMongoCollection<BsonDocument> Collection(string entityName)
        {
            return mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s");
        }
    }
}
