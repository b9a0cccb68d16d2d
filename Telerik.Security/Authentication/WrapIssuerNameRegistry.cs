namespace Telerik.Security.Authentication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IdentityModel.Tokens;
    using System.Web;
    using System.Xml;
    using Telerik.Configuration;
    using Telerik.Platform.Core;
    using Telerik.Security.Authentication.SimpleWebTokens;
    using Microsoft.IdentityModel.Tokens;
    using ConfigurationBasedIssuerNameRegistry = Microsoft.IdentityModel.Tokens.ConfigurationBasedIssuerNameRegistry;

    /// <summary>
    /// The WrapIssuerNameRegistry validates issuer name against the configured trusted issuers
    /// and the configured security token issuers.
    /// </summary>
    public class WrapIssuerNameRegistry : ConfigurationBasedIssuerNameRegistry
    {
        // Issuer names of the configured security token issuers.
        private static readonly IDictionary<string, object> keyMap = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static bool initialized = false;
                
        /// <summary>
        /// Creates a new instance of the <see cref="WrapIssuerNameRegistry"/> class.
        /// </summary>
        public WrapIssuerNameRegistry()
            : base()
        {

        }
        /// <summary>
        /// Creates a new instance of the <see cref="WrapIssuerNameRegistry"/> class using the passed xml information.
        /// </summary>
        /// <param name="customConfiguration">The participant element from the configuration file.</param>
        public WrapIssuerNameRegistry(XmlNodeList customConfiguration)
            : base(customConfiguration)
        {
        }

        /// <summary>
        /// Returns the name of the entitity refereneced by the specified securityToken.
        /// </summary>
        /// <param name="securityToken">Token containing reference to entity.</param>
        /// <returns>Name of entity as listed in configuration file.</returns>
        public override String GetIssuerName(SecurityToken securityToken)
        {
            if (securityToken == null)
                throw new ArgumentNullException("securityToken");

            Initialize();

            var swt = securityToken as SimpleWebToken;
            if (swt != null)
            {
                String name;
                if (!ConfiguredTrustedIssuers.TryGetValue(swt.Issuer, out name))
                {
                    if (keyMap.ContainsKey(swt.Issuer))
                        return swt.Issuer;
                }
                return name;
            }

            return null;
        }


        private void Initialize()
        {
            if (!initialized)
            {
                lock (keyMap)
                {
                    if (!initialized)
                    {
                        foreach (var item in Config.Get<Configuration.SecurityConfig>().SecurityTokenIssuers.Values)
                        {
                            string issuer = item.IssuerUri.AbsoluteUri;
                            string key = VirtualPathUtility.RemoveTrailingSlash(issuer);
                            keyMap.Add(key, null);
                        }
                        keyMap.Add("uri:localhost", null);
                        initialized = true;
                    }
                }
            }
        }
    }
}
