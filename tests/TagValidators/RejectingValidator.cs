using FluentValidation.Results;
using ObvaRen.Genesis.Framework.PDS.Entity;
using ObvaRen.Genesis.Framework.PDS.TagValidator;

namespace TagValidators;

/// <summary>
/// Refuses every record that carries its tag.
/// </summary>
public class RejectingValidator : ITagSpecificValidator
{
    public override ValidationResult IsSatisfiedby(EntityBase entity) =>
        new(new[] { new ValidationFailure("Tags", "Rejected by its tag validator") });
}
