/*
 * Holds, as strings, the six fixed role names the system defines.
 */
namespace ObvaRen.GraphQL.Infrastructure
{
    public static class Roles
    {
        public static readonly string[] SystemDefinedRoles = new string[] { "anonymous", "admin", "appuser", "nwp_user", "customer_user", "nwp_manager" };
    }
}
