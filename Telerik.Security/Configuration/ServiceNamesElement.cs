/*
 * Configuration element that holds the names of the token services, one string per service. Each
 * name has a default that applies when its attribute is absent. The names cover the WRAP 0.9,
 * OAuth 2.0 and WS-Federation schemes, the identity provider listing, the supported-schemes and
 * default-scheme services, and sign-in and sign-out. LocalIdentityProviderHandler reads SignIn to
 * build its default form URL.
 */
using System.Configuration;
using Telerik.Configuration;

namespace Telerik.Security.Configuration
{
    public class ServiceNamesElement : ConfigElement
    {
        public ServiceNamesElement(ConfigElement parent)
            : base(parent)
        {
        }


        /// <summary>
        /// The default WRAPv0.9 is also the default of DefaultScheme and of
        /// RelyingPartyElement.AuthScheme.
        /// </summary>
        [ConfigurationProperty("wrap09", DefaultValue = "WRAPv0.9")]
        public virtual string Wrap09
        {
            get { return (string)this["wrap09"]; }
            set { this["wrap09"] = value; }
        }

        [ConfigurationProperty("oAuth20", DefaultValue = "OAuth2.0")]
        public virtual string OAuth20
        {
            get { return (string)this["oAuth20"]; }
            set { this["oAuth20"] = value; }
        }

        /// <summary>
        /// The default is "IdentityProviders", and a request path ending in this name with no
        /// extension gets the HTML listing from IdentityProvidersHttpHandler.
        /// </summary>
        [ConfigurationProperty("identityProviders", DefaultValue = "IdentityProviders")]
        public virtual string IdentityProviders
        {
            get { return (string)this["identityProviders"]; }
            set { this["identityProviders"] = value; }
        }

        [ConfigurationProperty("wsFederation", DefaultValue = "WS-Fed")]
        public virtual string WSFederation
        {
            get { return (string)this["wsFederation"]; }
            set { this["wsFederation"] = value; }
        }

        /// <summary>
        /// Identifies the name of token service associated with all supported authentication  schemes.
        /// </summary>
        [ConfigurationProperty("supportedSchemes", DefaultValue = "Info")]
        public virtual string SupportedSchemes
        {
            get { return (string)this["supportedSchemes"]; }
            set { this["supportedSchemes"] = value; }
        }

        /// <summary>
        /// Identifies the name of token service associated with the default authentication  scheme.
        /// </summary>
        [ConfigurationProperty("defaultScheme", DefaultValue = "WRAPv0.9")]
        public virtual string DefaultScheme
        {
            // Defaults to the same WRAPv0.9 name as Wrap09, so changing one without the other
            // makes the two names differ.
            get { return (string)this["defaultScheme"]; }
            set { this["defaultScheme"] = value; }
        }

        [ConfigurationProperty("signIn", DefaultValue = "SignIn")]
        public virtual string SignIn
        {
            // When the local provider has no signInFormUrl parameter, this name is appended to
            // ClaimsManager.RelativeServiceRoot. With the default value, the result ends in
            // "SignIn".
            get { return (string)this["signIn"]; }
            set { this["signIn"] = value; }
        }

        [ConfigurationProperty("signOut", DefaultValue = "SignOut")]
        public virtual string SignOut
        {
            get { return (string)this["signOut"]; }
            set { this["signOut"] = value; }
        }
    }
}
