/*
 * Creates, reads and validates simple web tokens. Reading decodes the base64 content of a
 * BinarySecurityToken element. Creating joins URL-encoded name=value pairs with "&" and appends an
 * HMAC-SHA256 signature pair computed over exactly that joined string. Validating recomputes the
 * same Sign over the token's UnsignedToken with the issuer's key, so both sides must build the
 * unsigned string identically. ValidateToken reads the issuer token resolver and issuer name
 * registry from Configuration, so a configuration must be attached first. Validation failures come
 * out as HTTP 401 web faults.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Xml;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Tokens;
using Telerik.Platform.Core.Web;
using SecurityTokenHandler = Microsoft.IdentityModel.Tokens.SecurityTokenHandler;
using SecurityTokenDescriptor = Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor;

namespace Telerik.Security.Authentication.SimpleWebTokens
{
    /// <summary>
    /// Creates, reads and validates simple web tokens. Read tokens come wrapped in a WS-Security
    /// BinarySecurityToken element whose content is the base64 of the UTF-8 raw token.
    /// </summary>
    public class SimpleWebTokenHandler : SecurityTokenHandler
    {
        private const string TokenTypeIdentifier = "http://schemas.microsoft.com/ws/2010/07/identitymodel/tokens/swt";
        private const string TokenProfileIdentifier = "http://schemas.xmlsoap.org/ws/2009/11/swt-token-profile-1.0";

        private const string BinarySecurityTokenName = "BinarySecurityToken";
        private const string WsSecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string AuthenticationType = "WRAP";

        public override Type TokenType
        {
            get { return typeof(SimpleWebToken); }
        }

        public override string[] GetTokenTypeIdentifiers()
        {
            return new[] { TokenTypeIdentifier, TokenProfileIdentifier };
        }

        public override bool CanReadToken(XmlReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // IsStartElement calls MoveToContent, so a reader sitting on whitespace or a comment
            // is moved forward to the next element before the name and namespace are checked.
            if (!reader.IsStartElement(BinarySecurityTokenName, WsSecurityNamespace))
            {
                return false;
            }

            var valueType = reader.GetAttribute("ValueType");
            // Either identifier is accepted as the ValueType; a missing attribute gives null and
            // so false.
            return valueType == TokenProfileIdentifier || valueType == TokenTypeIdentifier;
        }

        public override SecurityToken ReadToken(XmlReader reader)
        {
            // Going through CanReadToken means a null reader still gets its ArgumentNullException
            // there.
            if (!this.CanReadToken(reader))
            {
                throw new ArgumentException("The reader is not at a simple web token's BinarySecurityToken element.", "reader");
            }

            // ReadElementContentAsString consumes the whole element and leaves the reader after
            // its end tag; content that is not valid base64 throws FormatException.
            var rawToken = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
            return new SimpleWebToken(rawToken);
        }

        /// <summary>
        /// Builds and signs a token with the descriptor's subject claims, issuer, audience and
        /// expiry, using the symmetric key of its signing credentials.
        /// </summary>
        public override SecurityToken CreateToken(SecurityTokenDescriptor tokenDescriptor)
        {
            if (tokenDescriptor == null)
            {
                throw new ArgumentNullException("tokenDescriptor");
            }

            var pairs = new List<string>();
            if (tokenDescriptor.Subject != null)
            {
                // Subject claims come first, in their own order; for example a claim of type
                // "Role" with value "a b" becomes "Role=a+b".
                pairs.AddRange(tokenDescriptor.Subject.Claims.Select(c => Pair(c.ClaimType, c.Value)));
            }

            pairs.Add(Pair(SimpleWebToken.IssuerLabel, tokenDescriptor.TokenIssuerName));
            pairs.Add(Pair(SimpleWebToken.AudienceLabel, tokenDescriptor.AppliesToAddress));
            // Lifetime must be set on the descriptor, since both its Expires and its Created are
            // read.
            pairs.Add(Pair(SimpleWebToken.ExpiresOnLabel, SimpleWebToken.ToEpochSeconds(tokenDescriptor.Lifetime.Expires).ToString()));

            var unsignedToken = string.Join("&", pairs);
            // The signing credentials must hold a SymmetricSecurityKey, otherwise this cast throws
            // InvalidCastException.
            var key = ((SymmetricSecurityKey)tokenDescriptor.SigningCredentials.SigningKey).GetSymmetricKey();
            // The signature pair always comes last and covers everything before its "&". Pair
            // URL-encodes the base64, so '+', '/' and '=' in it become %2b, %2f and %3d.
            var rawToken = unsignedToken + "&" + Pair(SwtParser.EncryptionLabel, Sign(unsignedToken, key));

            // ExpiresOn has whole seconds, so the issue time is cut to whole seconds too.
            var validFrom = SimpleWebToken.FromEpochSeconds(SimpleWebToken.ToEpochSeconds(tokenDescriptor.Lifetime.Created));
            return new SimpleWebToken(rawToken, validFrom);
        }

        /// <summary>
        /// Checks the signature with the key the issuer token resolver gives for the token's issuer,
        /// that the issuer name registry names the issuer, and that the token has not expired.
        /// A token that fails gets a 401 fault.
        /// </summary>
        public override ClaimsIdentityCollection ValidateToken(SecurityToken token)
        {
            var swt = token as SimpleWebToken;
            if (swt == null)
            {
                throw new ArgumentException("The token is not a simple web token.", "token");
            }

            SecurityKey key = null;
            // Because of short-circuiting, an empty issuer never reaches the resolver, and a key
            // that resolves but is not symmetric is treated as unknown.
            if (string.IsNullOrEmpty(swt.Issuer) ||
                !this.Configuration.IssuerTokenResolver.TryResolveSecurityKey(new KeyNameIdentifierClause(swt.Issuer), out key) ||
                !(key is SymmetricSecurityKey))
            {
                ThrowUnauthorized("The token issuer \"{0}\" has no known key.", swt.Issuer);
            }

            var signature = Sign(swt.UnsignedToken, ((SymmetricSecurityKey)key).GetSymmetricKey());
            // The 44-character base64 strings must match exactly, character for character.
            if (swt.Signature != signature)
            {
                ThrowUnauthorized("The token signature is not valid.");
            }

            // The registry is consulted only after the signature has checked out.
            if (string.IsNullOrEmpty(this.Configuration.IssuerNameRegistry.GetIssuerName(swt)))
            {
                ThrowUnauthorized("The token issuer \"{0}\" is not trusted.", swt.Issuer);
            }

            // Only a ValidTo strictly earlier than now fails; no margin for clock differences is
            // applied.
            if (swt.ValidTo < DateTime.UtcNow)
            {
                ThrowUnauthorized("The token has expired.");
            }

            // A single identity carries every claim of the token, with authentication type WRAP.
            return new ClaimsIdentityCollection(new IClaimsIdentity[] { new ClaimsIdentity(swt.Claims, AuthenticationType) });
        }

        private static string Pair(string name, string value)
        {
            // HttpUtility.UrlEncode gives null for a null value, and null concatenates as empty,
            // so a missing issuer or audience still yields a pair written as "name=".
            return HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value);
        }

        private static string Sign(string unsignedToken, byte[] key)
        {
            using (var hmac = new HMACSHA256(key))
            {
                // HMACSHA256 accepts a key of any length and gives 32 bytes, which base64-encode
                // to 44 characters.
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(unsignedToken)));
            }
        }

        private static void ThrowUnauthorized(string format, params object[] args)
        {
            // A null issuer formats as an empty string inside the quotes.
            var error = new HttpError { Description = string.Format(format, args) };
            // WebFaultException makes the WCF web HTTP stack answer with status 401 and the
            // HttpError as the body.
            throw new WebFaultException<HttpError>(error, HttpStatusCode.Unauthorized);
        }
    }
}
