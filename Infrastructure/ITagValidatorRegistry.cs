/*
 * Looks up validators for one tenant, entity and set of tag names.
 */
namespace ObvaRen.GraphQL.Infrastructure
{
    public interface ITagValidatorRegistry
    {
        IEnumerable<object> GetValidators(string tenantId, string entityName, IEnumerable<string> tagNames);
    }
}
