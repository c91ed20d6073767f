/*
 * Holds a stored list of organizational entity strings.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ObvaRen.GraphQL.Models
{
    [BsonIgnoreExtraElements]
    public class MicroservicesConfig
    {
        public string[] OrganizationalEntites { get; set; }
    }
}
