// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;

namespace ObvaRen.Genesis.Framework.PDS.TagValidator
{
    /// <summary>
    /// Abstract validator bases, each with one IsSatisfiedby method that returns a FluentValidation
    /// result for an entity.
    /// </summary>
    public abstract class ITagSpecificValidator
    {
        public abstract ValidationResult IsSatisfiedby(EntityBase entity);
    }

    public abstract class ITagSpecificValidator<T> where T : EntityBase
    {
        public abstract ValidationResult IsSatisfiedby(T entity);
    }

    public abstract class BlocksRootEntityBaseValidator
    {
        public abstract ValidationResult IsSatisfiedby(BlocksRootEntityBase entity);
    }

    public abstract class BlocksRootEntityBaseValidator<T> where T : BlocksRootEntityBase
    {
        public abstract ValidationResult IsSatisfiedby(T entity);
    }
}
