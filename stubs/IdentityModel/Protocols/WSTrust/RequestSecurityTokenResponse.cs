// Stand-in for WIF 3.5's Microsoft.IdentityModel.Protocols.WSTrust.RequestSecurityTokenResponse and RequestedSecurityToken: only the members this project calls.
using System.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    /// <summary>
    /// The answer to a token request.
    /// </summary>
    public class RequestSecurityTokenResponse
    {
        public RequestedSecurityToken RequestedSecurityToken { get; set; }
    }

    /// <summary>
    /// The token issued in a response.
    /// </summary>
    public class RequestedSecurityToken
    {
        public RequestedSecurityToken(SecurityToken token)
        {
            this.SecurityToken = token;
        }

        public SecurityToken SecurityToken { get; private set; }
    }
}
