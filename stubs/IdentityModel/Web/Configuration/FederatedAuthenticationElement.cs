// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.Configuration.FederatedAuthenticationElement: only the members this project calls.
using System.Xml;

namespace Microsoft.IdentityModel.Web.Configuration
{
    /// <summary>
    /// The <c>federatedAuthentication</c> element of a service.
    /// </summary>
    public class FederatedAuthenticationElement
    {
        internal FederatedAuthenticationElement(XmlElement element)
        {
            XmlElement wsFederation = element == null ? null : element["wsFederation"];
            this.WSFederation = new WSFederationAuthenticationElement(wsFederation);
        }

        public WSFederationAuthenticationElement WSFederation { get; private set; }
    }
}
