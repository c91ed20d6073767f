/*
 * Validates a BlocksRootEntityBase in two stages. First the tag array rules are applied, then the
 * tag-specific validators resolved by the root validation engine. The result of the first failing
 * stage is returned.
 */
using FluentValidation;
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;


namespace ObvaRen.GraphQL.Infrastructure
{
    public class ZalvalorRootEntityBaseValidator : AbstractValidator<BlocksRootEntityBase>, IZalvalorRootEntityBaseValidator
    {
        private readonly ITagRootValidationEngine _tagRootValidationEngine;
        

        public ZalvalorRootEntityBaseValidator(TagValidator tagValidator, ITagRootValidationEngine tagRootValidationEngine)
        {
            _tagRootValidationEngine = tagRootValidationEngine;
            // Same rules as BaseEntityValidator: a non-null, non-empty array in which each element
            // passes TagValidator.
            RuleFor(u => u.Tags)
                .Must(tags => tags != null && tags.Length > 0)
                .WithMessage("Tags array can not be null or empty");
            RuleForEach(u => u.Tags).SetValidator(tagValidator);
            
        }
        public ValidationResult IsSatisfiedby(BlocksRootEntityBase entity, string entityName, bool forInsert)
        {
            var validationResult = Validate(entity);
            if (!validationResult.IsValid)
            {
                return validationResult;
            }
            
            // Reached only when the tag rules pass. No existence or permission check runs for root
            // entities, only the engine's tag validators.
            return _tagRootValidationEngine.ValidateByTags(entity);
        }
    }
}
