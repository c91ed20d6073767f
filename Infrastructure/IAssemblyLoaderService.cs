/*
 * Resolves types by full name or entity name, and lists entity types.
 */
namespace ObvaRen.GraphQL.Infrastructure
{
    public interface IAssemblyLoaderService
    {
        Type GetType(string typeFullName);
        Type GetEntityType(string entityName);
        Type GetConnectionEntityType();
        IEnumerable<Type> GetPdsEntityTypes();
    }
}
