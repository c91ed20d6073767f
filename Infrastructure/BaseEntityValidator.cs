/*
 * Validates an entity for insert or update in stages and returns the result of the first stage
 * that fails. The stages are the FluentValidation rules on its tag array, then a repository check,
 * and then the tag-specific validators that the tag-based validation engine resolves. For insert
 * the check is that the ItemId is still free and that Language is set; for update the check is
 * existence plus the current user's update permission. The caller sees only the failures of the
 * earliest failing stage.
 */
using FluentValidation;
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;
using System.Linq;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class BaseEntityValidator : AbstractValidator<EntityBase>, IBaseEntityValidator
    {
        readonly IValidationRepository validationRepository;
        readonly ISecurityContextProvider securityContextProvider;
        private readonly ITagBasedValidationEngine tagBasedValidationEngine;

        public BaseEntityValidator(TagValidator tagValidator,
            IValidationRepository validationRepository,
            ISecurityContextProvider securityContextProvider,ITagBasedValidationEngine tagBasedValidationEngine)
        {
            this.validationRepository = validationRepository;
            this.securityContextProvider = securityContextProvider;
            this.tagBasedValidationEngine = tagBasedValidationEngine;
            // The array must be non-null and hold at least one element; each element is then
            // checked by the injected TagValidator.
            RuleFor(u => u.Tags)
                .Must(tags => tags != null && tags.Length > 0)
                .WithMessage("Tags array can not be null or empty");
            RuleForEach(u => u.Tags).SetValidator(tagValidator);
        }
        public ValidationResult IsSatisfiedby(EntityBase entity, string entityName, bool forInsert)
        {
            // A failure here returns before any repository call, so invalid tags never trigger a
            // lookup.
            var validationResult = Validate(entity);
            if (!validationResult.IsValid)
            {
                return validationResult;
            }
            // The ItemId lookup runs before the Language check, so an entity with a taken id and
            // an empty language reports only the duplicate id.
            if (forInsert)
            {
                var item = validationRepository.GetItemById(entity.ItemId, entityName);
                if (item != null)
                {
                    return new ValidationResult(new[]
                    {
                        new ValidationFailure(nameof(entity.ItemId), "Item Id already exists")
                    });
                }

                if (string.IsNullOrEmpty(entity.Language))
                {
                    return new ValidationResult(new[]
                    {
                        new ValidationFailure(nameof(entity.Language), "Language field should not be empty")
                    });
                }
            }
            else
            {
                // The security context supplies the user id and roles for the permission query. A
                // missing item and a missing permission give the same failure.
                var securityContext = securityContextProvider.GetSecurityContext();
                var entityExists =  validationRepository.EntityExistsWithUpdatePermission(entityName, entity.ItemId, securityContext.UserId, securityContext.Roles.ToArray());
                
                if (entityExists==false)
                {
                    return new ValidationResult(new[]
                    {
                        new ValidationFailure(nameof(entity.ItemId), "Item doesn't exist or you don't have enough permission")
                    });
                }
            }

            // Reached only when every earlier check passed; the engine's result is returned
            // unchanged.
            return tagBasedValidationEngine.ValidateByTags(entity);
        }
    }
}
