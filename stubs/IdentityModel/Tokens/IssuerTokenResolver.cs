// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.IssuerTokenResolver: only the members this project calls.
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// Resolves the keys of token issuers; this one knows none, subclasses override what they resolve.
    /// </summary>
    public class IssuerTokenResolver : SecurityTokenResolver
    {
        protected override bool TryResolveSecurityKeyCore(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityKey key)
        {
            key = null;
            return false;
        }

        protected override bool TryResolveTokenCore(SecurityKeyIdentifier keyIdentifier, out SecurityToken token)
        {
            token = null;
            return false;
        }

        protected override bool TryResolveTokenCore(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityToken token)
        {
            token = null;
            return false;
        }
    }
}
