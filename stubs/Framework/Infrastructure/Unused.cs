// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
// These are registered or taken by the library, which calls none of their members.
namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public class KeyBuilder
    {
    }

    public interface IKeyStore
    {
    }

    public class KeyStore : IKeyStore
    {
    }

    public class AccessTokenProvider
    {
    }

    public interface IAppSettings
    {
    }
}
