/*
 * Runs the tag-specific validators resolved for a BlocksRootEntityBase and returns the first
 * invalid result. It follows the same flow as the tag-based engine for ordinary entities. The
 * registry is queried with the current tenant, the entity's runtime class name and its tags.
 * Non-generic validators are called as BlocksRootEntityBaseValidator rather than
 * ITagSpecificValidator.
 */
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class TagRootValidationEngine : ITagRootValidationEngine
    {
        private readonly ITagValidatorRegistry tagValidatorRegistry;
        private readonly ISecurityContextProvider securityContextProvider;

        public TagRootValidationEngine(ISecurityContextProvider securityContextProvider,
            ITagValidatorRegistry tagValidatorRegistry)
        {
            this.tagValidatorRegistry = tagValidatorRegistry;
            this.securityContextProvider = securityContextProvider;
        }

        public FluentValidation.Results.ValidationResult ValidateByTags(BlocksRootEntityBase entity)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            // Matching uses the runtime class name, so registrations must name the concrete root
            // entity type.
            var validators = tagValidatorRegistry.GetValidators(securityContext.TenantId, entity.GetType().Name, entity.Tags);
            foreach (var validator in validators)
            {
                FluentValidation.Results.ValidationResult result;
                // Validators with a generic base type are invoked through reflection on the method
                // named IsSatisfiedby; others are cast to BlocksRootEntityBaseValidator.
                if (validator.GetType().BaseType.IsGenericType)
                {
                    result = (FluentValidation.Results.ValidationResult)validator.GetType()
                        .GetMethod(nameof(BlocksRootEntityBaseValidator.IsSatisfiedby)).Invoke(validator, new object[] { entity });
                }
                else
                {
                    result = (validator as BlocksRootEntityBaseValidator).IsSatisfiedby(entity);
                }
                // The first failure ends the loop and the lazy registry enumeration with it.
                if (!result.IsValid)
                {
                    return result;
                }
            }
            // Reached when every resolved validator passed, or none was resolved; the empty result
            // is valid.
            return new FluentValidation.Results.ValidationResult();
        }
    }
}
