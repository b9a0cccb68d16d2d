// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.IClaimsPrincipal: only the members this project calls.
using System.Security.Principal;

namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// A principal made of one or more claims identities.
    /// </summary>
    public interface IClaimsPrincipal : IPrincipal
    {
        ClaimsIdentityCollection Identities { get; }
    }
}
