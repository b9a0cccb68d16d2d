/*
 * Defines the security configuration section: validation and decryption keys, a session-mode flag,
 * the service names, and keyed collections of token issuers, relying parties and identity
 * providers. Each property reads and writes the base indexer under the name given in its
 * ConfigurationProperty attribute, so that name and the indexer key must stay identical. A second
 * element type holds one required, key-marked name.
 */
namespace Telerik.Security.Configuration
{
    using System;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using Telerik.Configuration;
    using Telerik.Platform.Core;
    using Microsoft.IdentityModel.Claims;

    /// <summary>
    /// Encapsulates STS configuration section.
    /// </summary>
    public class SecurityConfig : ConfigSection
    {
        #region Non-Static Members
        #region Properties

        /// <summary>
        /// The default "Auto" is a marker that SecurityManager's static constructor replaces with a
        /// generated 64-byte hex key and saves. The value is later read with HexToByte, so it must
        /// be hex once resolved.
        /// </summary>
        [ConfigurationProperty("validationKey", DefaultValue = "Auto")]
        public virtual string ValidationKey
        {
            get { return (String)this["validationKey"]; }
            set { this["validationKey"] = value; }
        }

        /// <summary>
        /// "Auto" is replaced by SecurityManager with a random 32-byte hex key. IssuerHttpHandler
        /// turns this value into the symmetric key for the uri:localhost client.
        /// </summary>
        [ConfigurationProperty("decryptionKey", DefaultValue = "Auto")]
        public virtual string DecryptionKey
        {
            get { return (String)this["decryptionKey"]; }
            set { this["decryptionKey"] = value; }
        }

        [ConfigurationProperty("enableSessionMode", DefaultValue = false)]
        public virtual bool EnableSessionMode
        {
            get { return (bool)this["enableSessionMode"]; }
            set { this["enableSessionMode"] = value; }
        }

        /// <summary>
        /// These are keyed by issuer URI. WrapIssuerNameRegistry accepts each issuer's URI, minus
        /// any trailing slash, as a known issuer name.
        /// </summary>
        [ConfigurationProperty("securityTokenIssuers")]
        [ConfigurationCollection(typeof(TokenIssuerElement))]
        public virtual ConfigElementDictionary<Uri, TokenIssuerElement> SecurityTokenIssuers
        {
            get { return (ConfigElementDictionary<Uri, TokenIssuerElement>)this["securityTokenIssuers"]; }
        }

        /// <summary>
        /// These are keyed by client id. IssuerHttpHandler looks clients up here to check secrets,
        /// symmetric keys, reply URIs and sign-in forms.
        /// </summary>
        [ConfigurationProperty("relyingParties")]
        [ConfigurationCollection(typeof(RelyingPartyElement))]
        public virtual ConfigElementDictionary<String, RelyingPartyElement> RelyingParties
        {
            get { return (ConfigElementDictionary<String, RelyingPartyElement>)this["relyingParties"]; }
        }

        [ConfigurationProperty("identityProviders")]
        [ConfigurationCollection(typeof(IdentityProviderElement))]
        public virtual ConfigElementDictionary<String, IdentityProviderElement> IdentityProviders
        {
            get { return (ConfigElementDictionary<String, IdentityProviderElement>)this["identityProviders"]; }
        }

        [ConfigurationProperty("serviceNames")]
        public virtual ServiceNamesElement ServiceNames
        {
            get { return (ServiceNamesElement)this["serviceNames"]; }
            set { this["serviceNames"] = value; }
        }
        #endregion
        #endregion
    }

    public class IdentityProviderNameElement : ConfigElement
    {
        #region Construcotrs
        public IdentityProviderNameElement(ConfigElement parent)
            : base(parent)
        {
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets the name for the element.
        /// </summary>
        [ConfigurationProperty("name", DefaultValue = "", IsRequired = true, IsKey = true)]
        public virtual string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }
        #endregion
    }
}
