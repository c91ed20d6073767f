/*
 * Carries a request to set the read, update and delete rights of the records that Filter matches,
 * by user id and by role. It has no write lists, unlike the rights RowLevelSecurityInjection fills
 * on insert.
 */
namespace ObvaRen.GraphQL.Commands
{
    public class ChangeSecurityPermissionCommand
    {
        public string EntityName { get; set; }
        public string EntityFullName { get; set; }
        public string Filter { get; set; }
        public string ReferenceId { get; set; }
        public bool IsArchiveRequired { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }
}
