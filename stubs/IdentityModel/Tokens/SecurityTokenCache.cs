// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SecurityTokenCache and MruSecurityTokenCache: only the members this project calls.
namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// A server-side token cache handed to the SessionSecurityTokenHandler. Session tokens here
    /// always travel whole in the cookie, so nothing is kept in it.
    /// </summary>
    public abstract class SecurityTokenCache
    {
    }

    public class MruSecurityTokenCache : SecurityTokenCache
    {
    }
}
