using FluentValidation;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.GraphQL.Models;

namespace ObvaRen.GraphQL.Validators
{
    public class RowLevelSecurityValidatorModel
    {
        public string EntityName { get; set; }
    }

    /// <summary>
    /// A record can be given its row-level rights only when the tenant has default permission
    /// settings for its entity.
    /// </summary>
    public class RowLevelSecurityValidator : AbstractValidator<RowLevelSecurityValidatorModel>
    {
        public RowLevelSecurityValidator(EntityCache entityCache)
        {
            RuleFor(p => p.EntityName)
                .MustAsync(async (entityName, cancellationToken) => await entityCache.Get<EntityDefaultPermissionSettings>(entityName) != null)
                .WithMessage("No default permission settings found for the entity");
        }
    }
}
