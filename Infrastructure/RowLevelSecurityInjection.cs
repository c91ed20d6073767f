/*
 * Merges a tenant's default role lists for an entity type, and the signed-in user's id, into a
 * record's four role lists and four id lists. The defaults come from EntityCache, keyed by the
 * record's runtime type name, and the user comes from the security context. When the cache holds
 * no settings, the role lists keep what they had and only the user id is added.
 */
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.GraphQL.Models;

namespace ObvaRen.GraphQL.Infrastructure
{
    /// <summary>
    /// Gives a new record the tenant's default roles for its type and the current user's id.
    /// </summary>
    public class RowLevelSecurityInjection
    {
        private readonly EntityCache entityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public RowLevelSecurityInjection(EntityCache entityCache, ISecurityContextProvider securityContextProvider)
        {
            this.entityCache = entityCache;
            this.securityContextProvider = securityContextProvider;
        }

        public void Inject(EntityBase entity)
        {
            // GetAwaiter().GetResult() waits for the cache read, so Inject stays synchronous. The
            // key is the short runtime type name, such as Book for a Book record, which must equal
            // the EntityName stored in the settings.
            var settings = entityCache.Get<EntityDefaultPermissionSettings>(entity.GetType().Name).GetAwaiter().GetResult();
            var userId = new[] { securityContextProvider.GetSecurityContext().UserId };
            entity.RolesAllowedToRead = Join(entity.RolesAllowedToRead, settings?.RolesAllowedToRead);
            entity.RolesAllowedToWrite = Join(entity.RolesAllowedToWrite, settings?.RolesAllowedToWrite);
            entity.RolesAllowedToUpdate = Join(entity.RolesAllowedToUpdate, settings?.RolesAllowedToUpdate);
            entity.RolesAllowedToDelete = Join(entity.RolesAllowedToDelete, settings?.RolesAllowedToDelete);
            entity.IdsAllowedToRead = Join(entity.IdsAllowedToRead, userId);
            entity.IdsAllowedToWrite = Join(entity.IdsAllowedToWrite, userId);
            entity.IdsAllowedToUpdate = Join(entity.IdsAllowedToUpdate, userId);
            entity.IdsAllowedToDelete = Join(entity.IdsAllowedToDelete, userId);
        }

        private static string[] Join(string[] given, string[] added)
        {
            // Union keeps the given order and drops duplicates: given [a, b] and added [b, c], the
            // result is [a, b, c]. Null on either side counts as empty, so the result is never
            // null.
            return (given ?? Array.Empty<string>()).Union(added ?? Array.Empty<string>()).ToArray();
        }
    }
}
