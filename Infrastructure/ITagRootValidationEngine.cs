/*
 * The same tag check as ITagBasedValidationEngine, for BlocksRootEntityBase records.
 */
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.GraphQL.Infrastructure
{
    public interface ITagRootValidationEngine
    {
        ValidationResult ValidateByTags(BlocksRootEntityBase entity);
    }
}
