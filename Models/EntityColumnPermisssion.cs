/*
 * Stores per entity the permission strings for the entity and for each named column.
 * BsonIgnoreExtraElements lets the stored documents carry fields this class lacks.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ObvaRen.GraphQL.Models
{
    [BsonIgnoreExtraElements]
    public class EntityColumnPermisssion
    {
        public string EntityName { get; set; }
        public string[] Permissions { get; set; }
        public List<ColumnPermission> Attributes { get; set; }
    }

    public class ColumnPermission
    {
        public string ColumnName { get; set; }
        public string[] Permissions { get; set; }
    }
}
