/*
 * Configuration element for one relying party, keyed by clientId. It holds the client secret, a
 * symmetric key and the encoding of that key, the allowed reply URIs, the names of the identity
 * providers offered to the client, an optional sign-in form URL and a default authentication
 * scheme. IdentityProvidersHttpHandler finds a relying party by clientId and walks
 * IdentityProviders in order. LocalIdentityProviderHandler falls back to AuthScheme when the
 * request names no scheme.
 */
using System;
using System.Configuration;
using Telerik.Configuration;

namespace Telerik.Security.Configuration
{
    public class RelyingPartyElement : ConfigElement
    {
        public RelyingPartyElement(ConfigElement parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Required, and used as the key under which RelyingParties.TryGetValue finds this entry.
        /// </summary>
        [ConfigurationProperty("clientId", DefaultValue = "", IsRequired = true, IsKey = true)]
        public virtual string ClientId
        {
            get { return (string)this["clientId"]; }
            set { this["clientId"] = value; }
        }

        [ConfigurationProperty("clientSecret", DefaultValue = "")]
        public virtual string ClientSecret
        {
            get { return (string)this["clientSecret"]; }
            set { this["clientSecret"] = value; }
        }

        [ConfigurationProperty("replyUris")]
        [ConfigurationCollection(typeof(UriElement))]
        public virtual ConfigElementList<UriElement> ReplyUris
        {
            get { return (ConfigElementList<UriElement>)this["replyUris"]; }
        }

        [ConfigurationProperty("identityProviders")]
        [ConfigurationCollection(typeof(IdentityProviderNameElement))]
        public virtual ConfigElementList<IdentityProviderNameElement> IdentityProviders
        {
            // Each name, lowercased, selects the handler that describes that provider, and
            // providers are listed to clients in this order.
            get { return (ConfigElementList<IdentityProviderNameElement>) this["identityProviders"]; }
        }

        [ConfigurationProperty("symmetricKey", DefaultValue = "")]
        public virtual string SymmetricKey
        {
            get { return (string) this["symmetricKey"]; }
            set { this["symmetricKey"] = value; }
        }

        /// <summary>
        /// States how SymmetricKey is written, and is hexadecimal unless set otherwise.
        /// </summary>
        [ConfigurationProperty("encoding", DefaultValue = BinaryEncoding.Hexadecimal)]
        public virtual BinaryEncoding Encoding
        {
            get { return (BinaryEncoding) this["encoding"]; }
            set { this["encoding"] = value; }
        }

        /// <summary>
        /// login url
        /// </summary>
        [ConfigurationProperty("signInFormUrl")]
        public virtual Uri SignInFormUrl
        {
            get { return (Uri)this["signInFormUrl"]; }
            set { this["signInFormUrl"] = value; }
        }

        /// <summary>
        /// Used as the scheme whenever the identity providers request carries no scheme parameter,
        /// so an empty value there causes a 500.
        /// </summary>
        [ConfigurationProperty("authScheme", DefaultValue = "WRAPv0.9")]
        public virtual string AuthScheme
        {
            get { return (string)this["authScheme"]; }
            set { this["authScheme"] = value; }
        }
    }
}
