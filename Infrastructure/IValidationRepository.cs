/*
 * Reads one record by id and tests whether a user may update it.
 */
namespace ObvaRen.GraphQL.Infrastructure
{
    public interface IValidationRepository
    {
        object GetItemById(string itemId, string entityName);
        bool EntityExistsWithUpdatePermission(string entityName, string itemId, string userId, string[] roles);
    }
}
