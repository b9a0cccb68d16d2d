// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.ClaimsAuthenticationManager: only the members this project calls.
namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// Hook for turning an incoming principal into the one the application uses; by default it
    /// keeps the incoming one.
    /// </summary>
    public class ClaimsAuthenticationManager
    {
        public virtual IClaimsPrincipal Authenticate(string resourceName, IClaimsPrincipal incomingPrincipal)
        {
            return incomingPrincipal;
        }
    }
}
