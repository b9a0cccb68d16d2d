// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.Configuration.WSFederationAuthenticationElement: only the members this project calls.
using System.Xml;

namespace Microsoft.IdentityModel.Web.Configuration
{
    /// <summary>
    /// The <c>wsFederation</c> element's attributes; an absent element or attribute reads as empty.
    /// </summary>
    public class WSFederationAuthenticationElement
    {
        private readonly XmlElement element;

        internal WSFederationAuthenticationElement(XmlElement element)
        {
            this.element = element;
        }

        public string Issuer
        {
            get { return this.Get("issuer"); }
        }

        public string AuthenticationType
        {
            get { return this.Get("authenticationType"); }
        }

        public string SignInQueryString
        {
            get { return this.Get("signInQueryString"); }
        }

        public string SignOutReply
        {
            get { return this.Get("signOutReply"); }
        }

        public string SignOutQueryString
        {
            get { return this.Get("signOutQueryString"); }
        }

        private string Get(string name)
        {
            return this.element == null ? string.Empty : this.element.GetAttribute(name);
        }
    }
}
