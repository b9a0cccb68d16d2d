// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.ConfigurationBasedIssuerNameRegistry: only the members this project calls.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Xml;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// Trusted issuers from configuration,
    /// <c>&lt;trustedIssuers&gt;&lt;add thumbprint="" name=""/&gt;&lt;/trustedIssuers&gt;</c>: a map from
    /// thumbprint to issuer name. It names the issuer of an X.509 token by its certificate's thumbprint.
    /// </summary>
    public class ConfigurationBasedIssuerNameRegistry : IssuerNameRegistry
    {
        private readonly Dictionary<string, string> configuredTrustedIssuers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ConfigurationBasedIssuerNameRegistry()
        {
        }

        public ConfigurationBasedIssuerNameRegistry(XmlNodeList customConfiguration)
        {
            if (customConfiguration == null)
            {
                throw new ArgumentNullException("customConfiguration");
            }

            foreach (XmlNode node in customConfiguration)
            {
                if (node.NodeType != XmlNodeType.Element || node.LocalName != "trustedIssuers")
                {
                    continue;
                }

                foreach (XmlNode add in node.ChildNodes)
                {
                    // Only add entries count here, so remove and clear under trustedIssuers are
                    // skipped; WIF's registry also applies remove and clear.
                    if (add.NodeType == XmlNodeType.Element && add.LocalName == "add")
                    {
                        var element = (XmlElement)add;
                        this.configuredTrustedIssuers[element.GetAttribute("thumbprint")] = element.GetAttribute("name");
                    }
                }
            }
        }

        public IDictionary<string, string> ConfiguredTrustedIssuers
        {
            get { return this.configuredTrustedIssuers; }
        }

        public override string GetIssuerName(SecurityToken securityToken)
        {
            string name = null;
            var x509 = securityToken as X509SecurityToken;
            if (x509 != null)
            {
                this.configuredTrustedIssuers.TryGetValue(x509.Certificate.Thumbprint, out name);
            }

            return name;
        }
    }
}
