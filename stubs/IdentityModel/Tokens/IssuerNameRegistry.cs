// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.IssuerNameRegistry: only the members this project calls.
using System.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// Names the issuer of a token, or gives null or empty when the issuer is not trusted.
    /// </summary>
    public abstract class IssuerNameRegistry
    {
        public abstract string GetIssuerName(SecurityToken securityToken);
    }
}
