/*
 * FluentValidation rules for a GenericQuery: name, filter and sort non-empty, metadata and fields
 * non-null. PageNumber must be above 0, and PageSize non-zero and at most 1000, so 1000 passes and
 * 1001 fails.
 */
using FluentValidation;
using ObvaRen.GraphQL.Queries;

namespace ObvaRen.GraphQL.Validators
{
    public class GenericQueryValidator : AbstractValidator<GenericQuery>
    {
        public GenericQueryValidator()
        {
            RuleFor(p => p.TypeName).NotEmpty();
            RuleFor(p => p.EntityMeta).NotNull();
            RuleFor(p => p.ProjectedFields).NotNull();
            RuleFor(p => p.Filter).NotEmpty();
            RuleFor(p => p.Sort).NotEmpty();
            RuleFor(p => p.PageNumber).NotEmpty().GreaterThan(0);
            RuleFor(p => p.PageSize).NotEmpty().LessThanOrEqualTo(1000);
        }
    }
}
