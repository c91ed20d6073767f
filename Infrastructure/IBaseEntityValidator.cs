/*
 * Checks an entity by name, for insert or update, as a FluentValidation result.
 */
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.GraphQL.Infrastructure
{
    public interface IBaseEntityValidator
    {
        ValidationResult IsSatisfiedby(EntityBase entity, string entityName, bool forInsert);
    }
}
