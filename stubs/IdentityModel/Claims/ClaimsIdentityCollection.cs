// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.ClaimsIdentityCollection: only the members this project calls.
using System;
using System.Collections.Generic;

namespace Microsoft.IdentityModel.Claims
{
    [Serializable]
    public class ClaimsIdentityCollection : List<IClaimsIdentity>
    {
        public ClaimsIdentityCollection()
        {
        }

        public ClaimsIdentityCollection(IEnumerable<IClaimsIdentity> identities)
            : base(identities)
        {
        }
    }
}
