/*
 * Default role lists per action for one entity; RowLevelSecurityInjection merges them into new
 * records, and RowLevelSecurityValidator requires them to exist.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ObvaRen.GraphQL.Models
{
    [BsonIgnoreExtraElements]
    public class EntityDefaultPermissionSettings
    {
        public string EntityName { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }
}
