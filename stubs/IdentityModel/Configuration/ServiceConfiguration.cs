// Stand-in for WIF 3.5's Microsoft.IdentityModel.Configuration.ServiceConfiguration: only the members this project calls.
using System;
using System.Xml;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.Configuration
{
    /// <summary>
    /// The default service of the <c>microsoft.identityModel</c> section made into objects: the
    /// token handlers (always with a SessionSecurityTokenHandler) sharing one handler configuration
    /// with the issuer name registry and the issuer token resolver.
    /// </summary>
    public class ServiceConfiguration
    {
        public static readonly string DefaultServiceName = string.Empty;

        public ServiceConfiguration()
        {
            var section = MicrosoftIdentityModelSection.Current;
            var element = section == null ? null : section.ServiceElements.GetElement(DefaultServiceName);

            var handlerConfiguration = new SecurityTokenHandlerConfiguration
            {
                IssuerNameRegistry = new ConfigurationBasedIssuerNameRegistry(),
                IssuerTokenResolver = new IssuerTokenResolver()
            };

            if (element != null && !string.IsNullOrEmpty(element.IssuerNameRegistryType))
            {
                var type = Type.GetType(element.IssuerNameRegistryType, true);
                var constructor = type.GetConstructor(new[] { typeof(XmlNodeList) });
                handlerConfiguration.IssuerNameRegistry = (IssuerNameRegistry)(constructor != null
                    ? constructor.Invoke(new object[] { element.IssuerNameRegistryNodes })
                    : Activator.CreateInstance(type));
            }

            if (element != null && !string.IsNullOrEmpty(element.IssuerTokenResolverType))
            {
                handlerConfiguration.IssuerTokenResolver = (IssuerTokenResolver)Activator.CreateInstance(Type.GetType(element.IssuerTokenResolverType, true));
            }

            this.Name = DefaultServiceName;
            this.ClaimsAuthenticationManager = new ClaimsAuthenticationManager();
            this.SecurityTokenHandlers = new SecurityTokenHandlerCollection(handlerConfiguration);
            // This stub starts the collection with the session handler alone. WIF's default
            // collection also holds other handlers, such as the SAML 1.1, SAML 2.0 and X.509 ones.
            this.SecurityTokenHandlers.AddOrReplace(new SessionSecurityTokenHandler());

            if (element != null)
            {
                foreach (var typeName in element.SecurityTokenHandlerTypes)
                {
                    this.SecurityTokenHandlers.AddOrReplace((SecurityTokenHandler)Activator.CreateInstance(Type.GetType(typeName, true)));
                }
            }
        }

        public string Name { get; private set; }

        public SecurityTokenHandlerCollection SecurityTokenHandlers { get; private set; }

        public ClaimsAuthenticationManager ClaimsAuthenticationManager { get; set; }
    }
}
