// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.WSFederationAuthenticationModule: only its type name is used here.
namespace Microsoft.IdentityModel.Web
{
    public class WSFederationAuthenticationModule
    {
    }
}
