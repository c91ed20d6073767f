/*
 * Validates a batch of entities for a filtered update. Each entity in turn must pass the rules for
 * language, tags and the current user's update permission. Its tag-specific validators then run
 * through the tag-based engine, and their results are collected for a decision after the loop.
 */
using FluentValidation;
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class UpdateWithFilterValidator : AbstractValidator<EntityBase>
    {
        readonly IValidationRepository validationRepository;
        readonly ISecurityContextProvider securityContextProvider;
        private readonly ITagBasedValidationEngine tagBasedValidationEngine;

        public UpdateWithFilterValidator(IAppSettings appSettings, TagValidator tagValidator,
            IValidationRepository validationRepository,
            ISecurityContextProvider securityContextProvider,ITagBasedValidationEngine tagBasedValidationEngine)
        {
            this.validationRepository = validationRepository;
            this.securityContextProvider = securityContextProvider;
            this.tagBasedValidationEngine = tagBasedValidationEngine;
            // Cascade stop means that a null Language is reported by NotNull alone and NotEmpty is
            // not evaluated.
            RuleFor(u => u.Language).Cascade(CascadeMode.Stop).NotNull().NotEmpty().WithMessage("Language field should not be empty");
            // Each tag is checked by TagValidator. No rule here requires the Tags array itself to
            // be non-empty, unlike BaseEntityValidator.
            RuleForEach(u => u.Tags).SetValidator(tagValidator);
            // The Must overload receives the whole entity along with ItemId, so the permission
            // check can use its runtime type name as the entity name.
            RuleFor(u => u.ItemId).Must(HavePrivilegeToUpdate).WithMessage("Current user does not have permission to update the entity");
        }

        /// <summary>
        /// Runs one repository query per validated entity, using the current user's id and roles.
        /// </summary>
        bool HavePrivilegeToUpdate(EntityBase entity, string arg)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            return validationRepository.EntityExistsWithUpdatePermission(entity.GetType().Name,entity.ItemId, securityContext.UserId, securityContext.Roles.ToArray());
        }

        /// <summary>
        /// Returns the first entity's failing rule result as soon as one is found; otherwise
        /// returns the first failing tag result, else the first one, and null for an empty batch.
        /// </summary>
        public ValidationResult IsSatisfiedby(IEnumerable<EntityBase> entities)
        {
            var results = new List<ValidationResult>();
            // Entities are handled in order. If entity A has a failing tag result and a later
            // entity B fails a rule, B's rule result is returned and A's tag failure is dropped.
            foreach (var entity in entities)
            {
                var validationResult = Validate(entity);
                if (!validationResult.IsValid)
                {
                    return validationResult;
                }

                // Tag results are gathered and checked after the loop, so every rule runs first.
                results.Add(tagBasedValidationEngine.ValidateByTags(entity));
            }
            return results.FirstOrDefault(r => !r.IsValid) ?? results.FirstOrDefault();
        }
    }
}
