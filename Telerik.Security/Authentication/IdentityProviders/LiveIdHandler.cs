/*
 * Runs an OAuth authorization-code sign-in against Live ID. GetInitialUrl builds the provider
 * dialog URL, putting the base64-encoded callback URL into the handler's own URL as redirect_uri
 * and a SHA-256 hash of the session id into state. When the provider redirects back,
 * ProcessIdentityProviderResponse checks state and the error parameter, then posts the code to the
 * token endpoint. AuthenticateUser uses the returned token to fetch the profile, turns it into a
 * claims principal and sets the auth cookie, after which the browser is redirected to the decoded
 * callback URL.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using Telerik.Platform.Core;
using Telerik.Platform.Core.Converters;
using Telerik.Platform.Core.Web;

namespace Telerik.Security.Authentication.IdentityProviders
{
    /// <summary>
    /// Endpoint URLs come from the provider configuration parameters, with Live ID defaults when a
    /// parameter is absent or empty.
    /// </summary>
    public class LiveIdHandler : IdentityProviderHandler
    {
        public LiveIdHandler(string providerName, string url)
            : base(providerName, url)
        {
        }

        protected override void ProcessIdentityProviderResponse(HttpContext context)
        {
            // A state mismatch throws inside ValidateState; a provider error makes
            // ValidateResponse return false after sending an error message, so the request ends
            // without a token exchange.
            if (ValidateState(context) && ValidateResponse(context))
            {
                var httpClient = new HttpClient();
                var config = GetConfig();
                var encodedReturnUrl = (string)context.Request.RequestContext.RouteData.Values["Params"];
                // The "Params" route value is the base64 callback URL that GetInitialUrl appended
                // to the redirect_uri.
                if (encodedReturnUrl.IsNullOrEmpty()) throw new HttpException(400, "Invalid request state.");

                // This is rebuilt the same way as in GetInitialUrl because the token endpoint
                // expects the redirect_uri used in the authorization request.
                var redirectUri = new Uri(HttpContext.Current.Request.Url, Url).AbsoluteUri + "/" + encodedReturnUrl.UrlEncode();
 
                var reqParams = new NameValueCollection();
                reqParams["client_id"] = config.ClientId.UrlEncode();
                reqParams["client_secret"] = config.ClientSecret.UrlEncode();
                reqParams["code"] = context.Request.QueryString["code"].UrlEncode();
                reqParams["redirect_uri"] = redirectUri.UrlEncode();
                reqParams["grant_type"] = "authorization_code";

                // The same parameters are sent both as the form-encoded POST body and appended to
                // the token URL.
                var data = System.Text.Encoding.UTF8.GetBytes(reqParams.ToQueryString(false, false));
                var url = GetAccessTokenUrl(config) + reqParams.ToQueryString(true, false);

                string responseText;
                WebHeaderCollection headers;
                var statusCode = httpClient.Request(url, out responseText, out headers, data, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                if (HttpStatusCode.OK == statusCode)
                {
                    var serializer = new JavaScriptSerializer();
                    serializer.RegisterConverters(new[] { new JsonConverter() });
                    dynamic responseObj = serializer.Deserialize(responseText, typeof(object));
                    // The token is URL-encoded here because AuthenticateUser concatenates it
                    // straight into a query string.
                    AuthenticateUser(httpClient, context, HttpUtility.UrlEncode(responseObj.access_token));

                    // Convert.FromBase64String throws a FormatException if the route value is not
                    // valid base64.
                    encodedReturnUrl = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedReturnUrl));

                    // Passing false does not end the response, so no ThreadAbortException is
                    // raised after the cookie has been set.
                    context.Response.Redirect(encodedReturnUrl, false);
                }
                else
                {
                    // Any status other than 200 becomes a 400 that includes the provider's
                    // response body.
                    throw new HttpException(400, "Error validating verification code. LiveId returned the following response: \"{0}\"".Arrange(responseText));
                }
            }
        }

        /// <summary>
        /// Returns the decoded callback URL, or an empty string when the route carries no "Params"
        /// value.
        /// </summary>
        protected override string GetIssuerUrl(HttpContext context)
        {
            var encodedReturnUrl = (string)context.Request.RequestContext.RouteData.Values["Params"];
            if (!encodedReturnUrl.IsNullOrEmpty())
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedReturnUrl));
            }
            return String.Empty;
        }

        /// <summary>
        /// Expects a 200 JSON profile; any other status raises a 400. The claims principal is built
        /// under ProviderName and stored through SetAuthCookie.
        /// </summary>
        protected virtual void AuthenticateUser(HttpClient httpClient, HttpContext context, string token)
        {
            var config = GetConfig();
            var url = GetBasicUserInfoUrl(config) + "?access_token=" + token;
            string responseText;
            WebHeaderCollection headers;
            var statusCode = httpClient.Request(url, out responseText, out headers, null, "GET");
            if (HttpStatusCode.OK == statusCode)
            {
                var serializer = new JavaScriptSerializer();
                serializer.RegisterConverters(new[] { new JsonConverter() });
                dynamic responseObj = serializer.Deserialize(responseText, typeof(object));
                var profileInfo = new NameValueCollection();
                profileInfo[Microsoft.IdentityModel.Claims.ClaimTypes.PPID] = responseObj.id;
                profileInfo[Microsoft.IdentityModel.Claims.ClaimTypes.Name] = responseObj.name;
                // The email is read from the nested emails.account field rather than from a
                // top-level property.
                profileInfo[Microsoft.IdentityModel.Claims.ClaimTypes.Email] = responseObj.emails.account;
                profileInfo[Microsoft.IdentityModel.Claims.ClaimTypes.GivenName] = responseObj.first_name;
                profileInfo[Microsoft.IdentityModel.Claims.ClaimTypes.Surname] = responseObj.last_name;
                var principal = ClaimsManager.GetClaimsPrincipal(ProviderName, profileInfo);
                
                SetAuthCookie(context, principal, false);
            }
            else
            {
                throw new HttpException(400, "Error validating access token.");
            }
        }

        protected virtual string GetOAuthDialogUrl(Configuration.IdentityProviderElement config)
        {
            var url = config.Parameters["oAuthDialogUrl"];
            if (url.IsNullOrEmpty()) url = "https://login.live.com/oauth20_authorize.srf";
            return url;
        }

        protected virtual string GetAccessTokenUrl(Configuration.IdentityProviderElement config)
        {
            var url = config.Parameters["accessTokenUrl"];
            if (url.IsNullOrEmpty()) url = "https://login.live.com/oauth20_token.srf";
            return url;
        }

        protected virtual string GetBasicUserInfoUrl(Configuration.IdentityProviderElement config)
        {
            var url = config.Parameters["basicUserInfoUrl"];
            if (url.IsNullOrEmpty()) url = "https://apis.live.net/v5.0/me";
            return url;
        }

        /// <summary>
        /// The provider reports a denied or failed authorization through the "error" query
        /// parameter, with optional details in "error_description".
        /// </summary>
        protected virtual bool ValidateResponse(HttpContext context)
        {
            var error = context.Request.QueryString["error"];
            if (!error.IsNullOrEmpty())
            {
                SendErrorMessage(context, error, context.Request.QueryString["error_description"]);
                return false;
            }

            return true;
        }
		 
		protected virtual bool ValidateState(HttpContext context)
        {
            var state = context.Request.QueryString["state"];
			// GetInitialUrl sent the same hash of the session id, so a callback only passes when
			// it returns to the session that started the sign-in.
			if(state == SecurityManager.ComputeSha256Hash(ClaimsManager.GetSessionId(context, false)))
				return true;
			
			throw new HttpException(400, "Invalid client state.");
        }
		 
        public override string GetInitialUrl(HttpContext context, Configuration.RelyingPartyElement relyingParty, string scheme, string callback, string state)
        {
            if (relyingParty == null) throw new ArgumentNullException("relyingParty");
            if (scheme.IsNullOrEmpty()) throw new ArgumentNullException("scheme");

            // The lowercased scheme selects which registered IssuerHttpHandler builds the callback
            // URL for the relying party.
            var callbackUrl = Sys.Resolve<IssuerHttpHandler>(scheme.ToLowerInvariant()).GetCallbackUrl(relyingParty, callback, state);
            // Base64 turns the full callback URL into a single path segment. It is URL-encoded
            // next because base64 can contain '+', '/' and '='.
            callbackUrl = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(callbackUrl));

            var uri = new Uri(HttpContext.Current.Request.Url, Url).AbsoluteUri + "/" + callbackUrl.UrlEncode();

            var config = GetConfig();

            var url = new System.Text.StringBuilder();
            url.Append(GetOAuthDialogUrl(config))
               .Append("?client_id=").Append(config.ClientId.UrlEncode())
               .Append("&redirect_uri=").Append(uri.UrlEncode())
               .Append("&scope=").Append(config.Scope.UrlEncode())
               .Append("&state=").Append(SecurityManager.ComputeSha256Hash(ClaimsManager.GetSessionId(context, false)).UrlEncode())
               .Append("&access_type=online")
               .Append("&approval_prompt=auto")
               .Append("&response_type=code");
            return url.ToString();
        }
    }
}
