// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace ObvaRen.Genesis.Framework.PDS.Entity
{
    /// <summary>
    /// Mongo-mapped entity bases for the tests: BlocksRootEntityBase holds the id, tenant,
    /// language, tags and audit fields, EntityBase adds per-id and per-role read, write, update and
    /// delete lists, and ChangeLogs builds a change record whose before and after values, plus the
    /// serialized command for inserts and deletes, are stored as JSON text written by Newtonsoft.
    /// </summary>
    [BsonIgnoreExtraElements(Inherited = true)]
    public class BlocksRootEntityBase
    {
        [BsonId]
        public string ItemId { get; set; }
        public string TenantId { get; set; }
        public string Language { get; set; }
        public string[] Tags { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public string LastUpdatedBy { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public bool IsMarkedToDelete { get; set; }
    }

    public interface IRowLevelSecurity
    {
    }

    public class EntityBase : BlocksRootEntityBase, IRowLevelSecurity
    {
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToWrite { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }

    public class Connection : EntityBase
    {
    }

    /// <summary>
    /// One change of a record, saved to collection "ChangeLogs"; payloads are kept as JSON text.
    /// </summary>
    public class ChangeLogs
    {
        [BsonId]
        public string ItemId { get; set; } = Guid.NewGuid().ToString();
        public string Action { get; set; }
        public string TenantId { get; set; }
        public string EntityName { get; set; }
        public string EntityItemId { get; set; }
        public string EntityType { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
        public string CommandString { get; set; }
        public string UserId { get; set; }
        public string Language { get; set; }
        public string Description { get; set; }
        public DateTime CreateDate { get; set; } = DateTime.UtcNow;

        public static ChangeLogs Inserted(string tenantId, string entityName, string itemId, object command, object after,
            string userId, string language, object entity, string description) =>
            Create("Inserted", tenantId, entityName, itemId, null, after, userId, language, entity, description, JsonConvert.SerializeObject(command));

        public static ChangeLogs Updated(string tenantId, string entityName, string itemId, object before, object after,
            string userId, string language, object entity, string description, string commandString) =>
            Create("Updated", tenantId, entityName, itemId, before, after, userId, language, entity, description, commandString);

        public static ChangeLogs Deleted(string tenantId, string entityName, string itemId, object command, object before,
            string userId, string language, object entity, string description) =>
            Create("Deleted", tenantId, entityName, itemId, before, null, userId, language, entity, description, JsonConvert.SerializeObject(command));

        private static ChangeLogs Create(string action, string tenantId, string entityName, string itemId, object before, object after,
            string userId, string language, object entity, string description, string commandString) => new ChangeLogs
            {
                Action = action,
                TenantId = tenantId,
                EntityName = entityName,
                EntityItemId = itemId,
                EntityType = entity?.GetType().FullName,
                Before = before == null ? null : JsonConvert.SerializeObject(before),
                After = after == null ? null : JsonConvert.SerializeObject(after),
                UserId = userId,
                Language = language,
                Description = description,
                CommandString = commandString
            };
    }
}
