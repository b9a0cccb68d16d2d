// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.ClaimsIdentity: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// An identity made of a list of claims. Its name is the value of its first name claim, and it
    /// is authenticated when it has an authentication type.
    /// </summary>
    [Serializable]
    public class ClaimsIdentity : IClaimsIdentity
    {
        private readonly List<Claim> claims;

        public ClaimsIdentity(IEnumerable<Claim> claims, string authenticationType)
        {
            this.claims = claims == null ? new List<Claim>() : new List<Claim>(claims);
            this.AuthenticationType = authenticationType;
        }

        public IList<Claim> Claims
        {
            get { return this.claims; }
        }

        public string AuthenticationType { get; private set; }

        public bool IsAuthenticated
        {
            get { return !string.IsNullOrEmpty(this.AuthenticationType); }
        }

        public string Name
        {
            get
            {
                var claim = this.claims.FirstOrDefault(c => c.ClaimType == ClaimTypes.Name);
                return claim == null ? null : claim.Value;
            }
        }
    }
}
