/*
 * Reads raw BSON records from the current tenant's database, in the collection named by the entity
 * name plus "s" (Book gives Books). GetItemById returns the first document with that _id, or null
 * when there is none. EntityExistsWithUpdatePermission adds the row-level filter for the Update
 * right to the _id match and asks whether any document passes.
 */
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
            // The passed roles take the place of the context's roles; roles must not be null,
            // because ToList is called on it.
            var filter = RowLevelSecurityFilterInjection.InjectRowLevelSecurityFilter(Builders<BsonDocument>.Filter.Eq("_id", itemId),
                PdsActionEnum.Update, new SecurityContext { UserId = userId }, roles.ToList());
            return Collection(entityName).Find(filter).Any();
        }

        private IMongoCollection<BsonDocument> Collection(string entityName)
        {
            return mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>(entityName + "s");
        }
    }
}
