/*
 * The same check as IBaseEntityValidator, for BlocksRootEntityBase records: by entity name, for
 * insert or update.
 */
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.GraphQL.Infrastructure
{
    public interface IZalvalorRootEntityBaseValidator
    {
        ValidationResult IsSatisfiedby(BlocksRootEntityBase entity, string entityName, bool forInsert);
    }
}
