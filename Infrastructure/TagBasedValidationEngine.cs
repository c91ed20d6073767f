/*
 * Runs the tag-specific validators that the registry resolves for an entity and returns the first
 * invalid result. The registry matches on the current tenant, the entity's runtime class name and
 * its tags. When no validator fails, or none is resolved, it returns a new empty ValidationResult,
 * which is valid.
 */
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class TagBasedValidationEngine : ITagBasedValidationEngine
    {
        private readonly ITagValidatorRegistry tagValidatorRegistry;
        private readonly ISecurityContextProvider securityContextProvider;

        public TagBasedValidationEngine(ISecurityContextProvider securityContextProvider,
            ITagValidatorRegistry tagValidatorRegistry)
        {
            this.tagValidatorRegistry = tagValidatorRegistry;
            this.securityContextProvider = securityContextProvider;
        }

        public ValidationResult ValidateByTags(EntityBase entity)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            // GetType().Name yields the concrete class name, so a subclass is matched against
            // AppliesToEntity by its own name, not as EntityBase.
            var validators = tagValidatorRegistry.GetValidators(securityContext.TenantId, entity.GetType().Name, entity.Tags);
            foreach (var validator in validators)
            {
                ValidationResult result;
                // A validator whose base type is generic has its method named IsSatisfiedby called
                // through reflection; any other validator is cast to ITagSpecificValidator and
                // called directly.
                if (validator.GetType().BaseType.IsGenericType)
                {
                    result = (ValidationResult)validator.GetType()
                        .GetMethod(nameof(ITagSpecificValidator.IsSatisfiedby)).Invoke(validator, new object[] { entity });
                }
                else
                {
                   result = (validator as ITagSpecificValidator).IsSatisfiedby(entity);
                }
                // Returning here also stops the registry's lazy enumeration, so later validators
                // are never resolved or run.
                if (!result.IsValid)
                {
                    return result;
                }
            }
            return new ValidationResult();
        }
    }
}
