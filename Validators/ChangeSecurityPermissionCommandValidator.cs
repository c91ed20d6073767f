/*
 * Checks a security permission change command. The filter and both entity names must be present,
 * and a reference id is required only when archiving is requested. At least one of the role or id
 * lists must contain an entry.
 */
using FluentValidation;
using ObvaRen.GraphQL.Commands;
using System.Linq;

namespace ObvaRen.GraphQL.Validators
{
    /// <summary>
    /// Validator for <see cref="ObvaRen.GraphQL.Commands.ChangeSecurityPermissionCommand"/>
    /// </summary>
    public class ChangeSecurityPermissionCommandValidator : AbstractValidator<ChangeSecurityPermissionCommand>
    {
        /// <summary>
        /// validator constructor
        /// </summary>
        public ChangeSecurityPermissionCommandValidator()
        {
            RuleFor(p => p.Filter).NotEmpty();
            RuleFor(p => p.EntityName).NotEmpty();
            RuleFor(p => p.EntityFullName).NotEmpty();
            // ReferenceId is checked only when IsArchiveRequired is true; otherwise an empty
            // reference id passes.
            When(p => p.IsArchiveRequired, () =>
            {
                RuleFor(p => p.ReferenceId).NotEmpty();
            });
            // The rule targets the whole command because its condition spans six separate list
            // properties.
            RuleFor(p => p).Must(AtLeastOneModificationRequired)
                .WithMessage("At least one modification required");
        }

        private bool AtLeastOneModificationRequired(ChangeSecurityPermissionCommand command)
        {
            // Returns true as soon as any of the read, update or delete role or id lists has an
            // element, so the command fails only when all six are empty.
            return command.RolesAllowedToRead.Any()
                || command.RolesAllowedToUpdate.Any()
                || command.RolesAllowedToDelete.Any()
                || command.IdsAllowedToRead.Any()
                || command.IdsAllowedToUpdate.Any()
                || command.IdsAllowedToDelete.Any();
        }
    }
}
