// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.IClaimsIdentity: only the members this project calls.
using System.Collections.Generic;
using System.Security.Principal;

namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// An identity described by claims.
    /// </summary>
    public interface IClaimsIdentity : IIdentity
    {
        IList<Claim> Claims { get; }
    }
}
