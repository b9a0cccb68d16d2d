/*
 * Sends the browser to an external identity provider's login page, then signs in the user from the
 * token the provider returns in the query string. GetInitialUrl Base64-encodes the final callback
 * URL into the state parameter of this handler's own URL. It makes that return address relative to
 * the configured client ID. On the way back, ProcessIdentityProviderResponse calls GetToken, which
 * pulls the raw token from the query string, wraps it in a BinarySecurityToken element and parses
 * it as a simple web token. AuthenticateUser then maps its claims and sets the auth cookie, and
 * the decoded state becomes the redirect target.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Tokens;
using Telerik.Platform.Core;
using Telerik.Security;
using Telerik.Security.Authentication;
using Telerik.Security.Authentication.IdentityProviders;
using Telerik.Security.Authentication.SimpleWebTokens;
using Telerik.Security.Configuration;
using SecurityToken = System.IdentityModel.Tokens.SecurityToken;

namespace SitefinityIdentityProvider
{
    public class SitefinityIdentityProviderHandler : IdentityProviderHandler
    {
        /// <summary>
        /// Query-string key that carries the token, and the first of the parameters listed for
        /// removal once it is read.
        /// </summary>
        private const string SwtWrapParam = "wrap_access_token";

        public SitefinityIdentityProviderHandler(string providerName, string url)
            : base(providerName, url)
        {
        }

        #region Public and overriden methods

        public override string GetInitialUrl(HttpContext context, RelyingPartyElement relyingParty, string scheme, string callback, string state)
        {
            if (relyingParty == null)
            {
                throw new ArgumentNullException("relyingParty");
            }

            if (string.IsNullOrEmpty(scheme))
            {
                throw new ArgumentNullException("scheme");
            }

            // The issuer handler registered under the lower-cased scheme builds the callback URL,
            // which carries the relying party's callback and state.
            var callbackUrl = Sys.Resolve<IssuerHttpHandler>(scheme.ToLowerInvariant()).GetCallbackUrl(relyingParty, callback, state);

            // Base64 keeps the whole callback URL as one opaque state value;
            // ProcessIdentityProviderResponse reverses it with FromBase64String.
            callbackUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(callbackUrl));
            var returnUrl = new Uri(HttpContext.Current.Request.Url, this.Url).AbsoluteUri + "?state=" + callbackUrl.UrlEncode();
            var idp = this.GetConfig();
            var reqString = new StringBuilder();
            returnUrl = "/" + new Uri(idp.ClientId).MakeRelativeUri(new Uri(returnUrl)).ToString();

            // deflate=true pairs with the response side, which inflates the token when
            // wrap_deflated comes back as true.
            reqString.Append(idp.LoginUrl)
                .Append("?realm=")
                .Append(idp.ClientId.UrlEncode())
                .Append("&redirect_uri=")
				.Append(returnUrl.UrlEncode())
				.Append("&deflate=")
                .Append("true".UrlEncode());

            return reqString.ToString();
        }

        #endregion

        #region Protected methods

        protected override string GetIssuerUrl(HttpContext context)
        {
            // The route's Params value holds a Base64-encoded issuer URL; when it is missing or
            // empty, the issuer URL is the empty string.
            string tenantIssuer = (string)context.Request.RequestContext.RouteData.Values["Params"];
            string stsUrl;

            if (string.IsNullOrEmpty(tenantIssuer))
            {
                stsUrl = string.Empty;
            }
            else
            {
                // A value that is not valid Base64 makes FromBase64String throw FormatException.
                stsUrl = Encoding.UTF8.GetString(Convert.FromBase64String(tenantIssuer));
            }

            return stsUrl;
        }

        protected override void ProcessIdentityProviderResponse(HttpContext context)
        {
            var sToken = this.GetToken(context);
            this.AuthenticateUser(context, sToken);
            // Authentication has already happened by this point. A missing state then makes
            // FromBase64String throw ArgumentNullException.
            var callback = context.Request.QueryString["state"];
            var decodeByte = Convert.FromBase64String(callback);
            var decodedcallback = Encoding.UTF8.GetString(decodeByte);

            if (!String.IsNullOrEmpty(decodedcallback))
            {
                // Only the path and query of the callback, resolved against the current request
                // URL, are sent. The false argument lets the request finish instead of ending the
                // response at once.
                context.Response.Redirect(new Uri(context.Request.Url, decodedcallback).PathAndQuery, false);
            }
        }

        protected virtual void AuthenticateUser(HttpContext context, SecurityToken securityToken)
        {
            var swt = securityToken as SimpleWebToken;
            var claims = new NameValueCollection();
            var primaryIdClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier";
            // The provider's user-ID claim becomes the primary identifier. First throws
            // InvalidOperationException if the token lacks it, and the name lookup below behaves
            // the same way.
            claims[primaryIdClaim] = swt.Claims.Where(c => c.ClaimType == "http://schemas.sitefinity.com/ws/2011/06/identity/claims/userid").First().Value;
            var nameClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
            claims[nameClaim] = swt.Claims.Where(c => c.ClaimType == nameClaim).First().Value;
            var emailClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
            claims[emailClaim] = claims[nameClaim] + "@test.com";
            var authorizedClaims = ClaimsManager.GetClaimsPrincipal(this.ProviderName, claims);
            this.SetAuthCookie(context, authorizedClaims, false);
        }

        #endregion

        #region Private methods

        private SecurityToken GetToken(HttpContext context)
        {
            string tokenType;
            string[] removeParams;
            // If neither token source is present, the empty string still goes on to be wrapped and
            // read.
            var rawToken = this.GetRawToken(context.Request.QueryString, out tokenType, out removeParams);
            var simpleReader = WrapInsideBinarySecurityToken(rawToken);
            return this.ReadToken(simpleReader);
        }

        private XmlReader WrapInsideBinarySecurityToken(string base64Token)
        {
            // The SWT value type and the Base64Binary encoding type mark the element as a simple
            // web token for SimpleWebTokenHandler.
            var xml = new XElement(
                    XNamespace.Get("http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd").GetName("BinarySecurityToken"),
                    new XAttribute("ValueType", "http://schemas.xmlsoap.org/ws/2009/11/swt-token-profile-1.0"),
                    new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"),
                    base64Token);

            return xml.CreateReader();
        }

        private SecurityToken ReadToken(XmlReader reader)
        {
            var handler = new SimpleWebTokenHandler();
            return handler.ReadToken(reader);
        }

        private string GetRawToken(NameValueCollection collection, out string tokenType, out string[] removeParams)
        {
            string value = collection["Authorization"];
            // An Authorization entry takes precedence over wrap_access_token, and its prefix is
            // matched without regard to case.
            if (!string.IsNullOrEmpty(value) && value.StartsWith("WRAP access_token=", StringComparison.OrdinalIgnoreCase))
            {
                removeParams = null;
                tokenType = "Authorization: WRAP";
                // 18 is the length of "WRAP access_token=". Surrounding double quotes are trimmed
                // from what follows.
                value = value.Substring(18).Trim('"');
                // Tokens containing SwtParser.EncryptionLabel are Base64-encoded before wrapping;
                // other tokens pass through unchanged.
                return (!string.IsNullOrEmpty(value) && value.IndexOf(SwtParser.EncryptionLabel, StringComparison.OrdinalIgnoreCase) !=-1)? value.Base64Encode() : value;
            }

            tokenType = SwtWrapParam;
            value = collection[tokenType];

            if (!string.IsNullOrEmpty(value))
            {
                removeParams = new[] { SwtWrapParam, "wrap_access_token_expires_in", "wrap_deflated" };

                if ("true".Equals(collection["wrap_deflated"], StringComparison.OrdinalIgnoreCase))
                {
                    // The deflated form is Base64 text of compressed bytes, which InflateString
                    // turns back into the token string.
                    var bytes = Convert.FromBase64String(value);
                    value = InflateString(bytes);
                }
                return (value.IndexOf(SwtParser.EncryptionLabel, StringComparison.OrdinalIgnoreCase) != -1) ? value.Base64Encode() : value;
            }

            // When neither source holds a token, the result is an empty token and no parameters to
            // remove.
            removeParams = null;
            return string.Empty;
        }

        /// <summary>
        /// DeflateStream expects raw deflate data, so the bytes must carry no zlib or gzip header;
        /// the output is decoded as UTF-8.
        /// </summary>
        private static string InflateString(byte[] input)
        {
            using (var stream = new MemoryStream(input))
            {
                using (var deflatedStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    using (var reader = new StreamReader(deflatedStream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        #endregion
    }
}
