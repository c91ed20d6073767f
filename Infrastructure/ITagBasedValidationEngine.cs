/*
 * Validates an entity by its tags, giving a FluentValidation result.
 */
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.GraphQL.Infrastructure
{
    public interface ITagBasedValidationEngine
    {
        ValidationResult ValidateByTags(EntityBase entity);
    }
}
