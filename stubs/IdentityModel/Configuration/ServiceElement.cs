// Stand-in for WIF 3.5's Microsoft.IdentityModel.Configuration.ServiceElement: only the members this project calls.
using System.Collections.Generic;
using System.Xml;
using Microsoft.IdentityModel.Web.Configuration;

namespace Microsoft.IdentityModel.Configuration
{
    /// <summary>
    /// One <c>service</c> element: its federated authentication settings, and the token handler,
    /// issuer name registry and issuer token resolver types that ServiceConfiguration creates.
    /// </summary>
    public class ServiceElement
    {
        internal ServiceElement(XmlElement element)
        {
            this.Name = element.GetAttribute("name");
            this.SecurityTokenHandlerTypes = new List<string>();

            XmlElement federatedAuthentication = null;
            foreach (XmlNode node in element.ChildNodes)
            {
                var child = node as XmlElement;
                if (child == null)
                {
                    continue;
                }

                switch (child.LocalName)
                {
                    case "securityTokenHandlers":
                        // Only add children are read, so remove and clear entries are skipped;
                        // WIF's configuration also applies remove and clear to the list of token
                        // handlers.
                        foreach (XmlNode add in child.ChildNodes)
                        {
                            if (add.NodeType == XmlNodeType.Element && add.LocalName == "add")
                            {
                                this.SecurityTokenHandlerTypes.Add(((XmlElement)add).GetAttribute("type"));
                            }
                        }

                        break;
                    case "issuerNameRegistry":
                        this.IssuerNameRegistryType = child.GetAttribute("type");
                        this.IssuerNameRegistryNodes = child.ChildNodes;
                        break;
                    case "issuerTokenResolver":
                        this.IssuerTokenResolverType = child.GetAttribute("type");
                        break;
                    case "federatedAuthentication":
                        federatedAuthentication = child;
                        break;
                }
            }

            this.FederatedAuthentication = new FederatedAuthenticationElement(federatedAuthentication);
        }

        public string Name { get; private set; }

        public FederatedAuthenticationElement FederatedAuthentication { get; private set; }

        internal IList<string> SecurityTokenHandlerTypes { get; private set; }

        internal string IssuerNameRegistryType { get; private set; }

        internal XmlNodeList IssuerNameRegistryNodes { get; private set; }

        internal string IssuerTokenResolverType { get; private set; }
    }
}
