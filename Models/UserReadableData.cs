/*
 * Names, for one entity, the fields marked as user-readable.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ObvaRen.GraphQL.Models
{
    [BsonIgnoreExtraElements]
    public class UserReadableData
    {
        public string EntityName { get; set; }
        public string[] UserReadableFields { get; set; }
    }
}
