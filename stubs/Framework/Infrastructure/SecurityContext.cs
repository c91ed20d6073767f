// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
// The host's sign-in is not rebuilt: SecurityContextProvider holds the context its caller sets.
namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public class SecurityContext
    {
        public string TenantId { get; set; }
        public string UserId { get; set; }
        public string Language { get; set; }
        public string OrganizationId { get; set; }
        public IEnumerable<string> Roles { get; set; } = Array.Empty<string>();
    }

    public interface ISecurityContextProvider
    {
        SecurityContext GetSecurityContext();
    }

    public class SecurityContextProvider : ISecurityContextProvider
    {
        public SecurityContext Context { get; set; } = new SecurityContext();

        public SecurityContext GetSecurityContext() => Context;
    }
}
