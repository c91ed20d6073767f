/*
 * Stored setting with the single flag FilterIsMarkedToDelete.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ObvaRen.GraphQL.Models
{
    [BsonIgnoreExtraElements]
    public class PdsConfig
    {
        public bool FilterIsMarkedToDelete { get; set; }
    }
}
