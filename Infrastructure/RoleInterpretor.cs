/*
 * Declares the class RoleInterpretor, which has no members.
 */
namespace ObvaRen.GraphQL.Infrastructure
{
    public class RoleInterpretor
    {
    }
}
