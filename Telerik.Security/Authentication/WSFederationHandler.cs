/*
 * Declares a WS-Federation issuer handler that only passes its scheme and URL to
 * IssuerHttpHandler, so all of its request handling comes from that base class.
 */
namespace Telerik.Security.Authentication
{
    using System.Diagnostics.CodeAnalysis;
    using System.IdentityModel;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Tokens;
    using System.ServiceModel;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Security;
    using System.Xml.Serialization;
    using Telerik.Security;

    public abstract class WSFederationHandler : IssuerHttpHandler
    {
        public WSFederationHandler(string scheme, string url)
            : base(scheme, url)
        {
        }
    }
}
