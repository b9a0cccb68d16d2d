/*
 * Describes one external token issuer in configuration. Its URI is required and acts as the key,
 * alongside an optional scheme, client id, client secret, symmetric key and a binary encoding
 * setting. Each property reads and writes the base element under the attribute name given in its
 * ConfigurationProperty, so those two strings must stay identical.
 */
namespace Telerik.Security.Configuration
{
    using System;
    using System.Configuration;
    using System.Text;
    using Telerik.Configuration;
    using Telerik.Security;

    public class TokenIssuerElement : ConfigElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TokenIssuerElement"/> class.
        /// </summary>
        /// <param name="parent">The owner element.</param>
        public TokenIssuerElement(ConfigElement parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Gets or sets this token issuer's URI.
        /// </summary>
        [ConfigurationProperty("issuerUri", IsRequired = true, IsKey = true)]
        public virtual Uri IssuerUri
        {
            // IsKey makes the URI the element's identity within its collection. IsRequired makes
            // loading fail when the attribute is missing from the configuration.
            get { return (Uri)this["issuerUri"]; }
            set { this["issuerUri"] = value; }
        }

        /// <summary>
        /// Gets or sets the scheme this token issuer uses.
        /// </summary>
        [ConfigurationProperty("scheme", DefaultValue = "")]
        public virtual string Scheme
        {
            // If the attribute is not set, this returns the empty string from DefaultValue. The
            // same holds for ClientId, ClientSecret and SymmetricKey.
            get { return (string)this["scheme"]; }
            set { this["scheme"] = value; }
        }

        /// <summary>
        /// Gets or sets this token issuer client ID.
        /// </summary>
        [ConfigurationProperty("clientId", DefaultValue = "")]
        public virtual string ClientId
        {
            get { return (string)this["clientId"]; }
            set { this["clientId"] = value; }
        }

        /// <summary>
        /// Gets or sets this token issuer client secret.
        /// </summary>
        [ConfigurationProperty("clientSecret", DefaultValue = "")]
        public virtual string ClientSecret
        {
            get { return (string)this["clientSecret"]; }
            set { this["clientSecret"] = value; }
        }

        /// <summary>
        /// Gets or sets this token issuer symmetric key used to decode tokens.
        /// </summary>
        [ConfigurationProperty("symmetricKey", DefaultValue = "")]
        public virtual string SymmetricKey
        {
            get { return (string)this["symmetricKey"]; }
            set { this["symmetricKey"] = value; }
        }

        /// <summary>
        /// Gets or sets the binary encoding.
        /// </summary>
        [ConfigurationProperty("encoding", DefaultValue = BinaryEncoding.Hexadecimal)]
        public virtual BinaryEncoding Encoding
        {
            // The cast holds because the property type and the DefaultValue both give a
            // BinaryEncoding; Hexadecimal is returned when the attribute is absent.
            get { return (BinaryEncoding)this["encoding"]; }
            set { this["encoding"] = value; }
        }
    }
}
