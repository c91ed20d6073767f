/*
 * Validator that always fails with ErrorMessage under the property name "TagRegistertion". The
 * registry returns it in place of a real validator when a registration or a validator instance is
 * missing.
 */
using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;

namespace ObvaRen.GraphQL.Infrastructure
{
    public class TagValidatorRegistrationError : ITagSpecificValidator
    {
        public string ErrorMessage { get; set; }
        public override ValidationResult IsSatisfiedby(EntityBase entity)
        {
            var validationFailure = new ValidationFailure("TagRegistertion", ErrorMessage);     
            return new ValidationResult(new[] { validationFailure });
        }
    }
}
