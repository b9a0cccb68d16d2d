// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor: only the members this project calls.
using System.IdentityModel.Tokens;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Protocols.WSTrust;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// What a token handler needs to create a token.
    /// </summary>
    public class SecurityTokenDescriptor
    {
        public IClaimsIdentity Subject { get; set; }

        public string TokenIssuerName { get; set; }

        public string AppliesToAddress { get; set; }

        public SigningCredentials SigningCredentials { get; set; }

        public Lifetime Lifetime { get; set; }
    }
}
