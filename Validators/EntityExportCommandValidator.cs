/*
 * Validates an export command. Projected fields are required unless only a count is returned, and
 * every projected field must be readable for the entity according to cached readable data. The
 * caller must also hold one of the entity's permitted roles, read from Redis. Paging is limited to
 * positive page numbers and pages of at most 100 rows.
 */
using FluentValidation;
using ObvaRen.Genesis.Framework.Infrastructure;
using ObvaRen.GraphQL.Commands;
using ObvaRen.GraphQL.Infrastructure;
using ObvaRen.GraphQL.Models;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.GraphQL.Validators
{
    public class EntityExportCommandValidator : AbstractValidator<ExportEntityDataCommand>
    {
        public EntityCache EntityCache { get; set; }
        public IRepository Repository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public ISecurityContextProvider SecurityDataProvider { get; set; }

        public EntityExportCommandValidator(ISecurityContextProvider securityDataProvider, IRedisCacheStorage redisCacheStorage, IRepository repository, EntityCache entityCache)
        {
            SecurityDataProvider = securityDataProvider;
            RedisCacheStorage = redisCacheStorage;
            Repository = repository;
            EntityCache = entityCache;

            // A count-only export needs no fields, so the field list is checked only when
            // ReturnCount is false.
            RuleFor(p => p.ProjectedFields).NotEmpty()
                .When(p => !p.ReturnCount);

            // Both permission rules target the whole command because each needs the entity name
            // and other properties together, and each awaits a cache lookup.
            RuleFor(p => p)
                .MustAsync(async (q, cancellationToken) => await HasPermissionToSelect(q, cancellationToken))
                .WithMessage("Failed to qualify UserReadableDatas");

            RuleFor(p => p)
                .MustAsync(async (q, cancellationToken) => await HasEntityPermissionToSelect(q, cancellationToken))
                .WithMessage("Failed to qualify EntityPermissions");

            RuleFor(p => p.PageNumber).NotEmpty().GreaterThan(0);
            RuleFor(p => p.PageSize).NotEmpty().LessThanOrEqualTo(100).WithMessage("PageSize should not be greater than 100");
        }

        private async Task<bool> HasPermissionToSelect(ExportEntityDataCommand query, CancellationToken cancellationToken)
        {
            // A missing readable-data entry for the entity fails the check instead of allowing
            // every field.
            var userReadableData = await EntityCache.Get<UserReadableData>(query.EntityName, "");
            if (userReadableData == null)
                return false;

            // ItemId is appended to the allowed list, so projecting ItemId always passes; the
            // extended array is written back onto the returned object.
            var tempUserReadableFields = userReadableData.UserReadableFields.ToList();
            tempUserReadableFields.Add("ItemId");
            userReadableData.UserReadableFields = tempUserReadableFields.ToArray();

            // Passes only if no projected field falls outside the readable list; for example,
            // readable {Name} with projected {Name, ItemId} passes, while projected {Name, Age}
            // fails.
            return !query.ProjectedFields.Any(s => !userReadableData.UserReadableFields.Contains(s));
        }

        private async Task<bool> HasEntityPermissionToSelect(ExportEntityDataCommand query, CancellationToken cancellationToken)
        {
            var entityPermissions = await RedisCacheStorage
                    .Get<EntityColumnPermisssion>(query.EntityName, "");

            var roles = SecurityDataProvider.GetSecurityContext().Roles;

            // A missing permission record or a null permission list denies the export rather than
            // allowing it.
            if (entityPermissions == null || entityPermissions.Permissions == null)
                return false;

            var allowedPermissions = entityPermissions.Permissions.ToList();

            // Succeeds when any entry in the entity's permission list is one of the caller's
            // roles; a null role set fails.
            return roles != null && allowedPermissions.Any(p => roles.Contains(p));
        }
    }
}
