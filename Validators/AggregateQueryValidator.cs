/*
 * Rejects an AggregateQuery that lacks an entity name or group, has a page number below one, or
 * has a page size of zero or above 1000.
 */
using FluentValidation;
using ObvaRen.GraphQL.Queries;

namespace ObvaRen.GraphQL.Validators
{
    public class AggregateQueryValidator : AbstractValidator<AggregateQuery>
    {
        public AggregateQueryValidator()
        {
            RuleFor(p => p.EntityName).NotEmpty();
            RuleFor(p => p.Group).NotEmpty();
            RuleFor(p => p.PageNumber).NotEmpty().GreaterThan(0);
            RuleFor(p => p.PageSize).NotEmpty().LessThanOrEqualTo(1000);
        }
    }
}
