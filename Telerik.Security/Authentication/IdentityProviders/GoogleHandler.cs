/*
 * Runs a Google OAuth 2.0 authorization-code sign-in. GetInitialUrl builds the redirect to the
 * consent dialog and packs the issuer callback URL and a SHA-256 hash of the session id into a
 * Base64 "state" value, joined by "::". When the provider calls back,
 * ProcessIdentityProviderResponse checks that state against the current session and rejects error
 * replies. It then exchanges the code for an access token with a form POST, and AuthenticateUser
 * fetches the profile, maps it to claims and sets the auth cookie. The callback must arrive in the
 * same session, or the state check fails.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

using Telerik.Platform.Core;
using Telerik.Platform.Core.Converters;
using Telerik.Platform.Core.Web;

using Telerik.Security.Configuration;

namespace Telerik.Security.Authentication.IdentityProviders
{
	public class GoogleHandler : IdentityProviderHandler
	{
		#region Constructors
		public GoogleHandler(string providerName, string url) : base(providerName, url)
		{
		}
		#endregion

		#region ProcessIdentityProviderResponse
		/// <summary>
		/// ValidateState runs first, so a bad state throws before any provider error is reported.
		/// ValidateResponse returns false after sending the error message, and then nothing more
		/// happens.
		/// </summary>
		protected override void ProcessIdentityProviderResponse(HttpContext context)
		{
			// Verify that the request is genuine.
			if (this.ValidateState(context) && this.ValidateResponse(context))
			{
				// Make an HTTP request to an url, using the "code" parameter.
				HttpClient httpClient = new HttpClient();

				// Get IDP configuration to retrieve clientId and clientSecret.
				var idp = this.GetConfig();

				// Resolves the handler's Url against the current request, the same way
				// GetInitialUrl builds the redirect_uri, so both legs send an identical value.
				string absoluteUrl = new Uri(HttpContext.Current.Request.Url, this.Url).AbsoluteUri;

				// Build the post data.
				var formValues = new NameValueCollection();
				formValues["client_id"] = idp.ClientId.UrlEncode();
				formValues["client_secret"] = idp.ClientSecret.UrlEncode();
				formValues["code"] = context.Request.QueryString["code"].UrlEncode();
				formValues["redirect_uri"] = absoluteUrl.UrlEncode();
				formValues["grant_type"] = "authorization_code";
				// Each value is URL-encoded before joining, so the body matches the
				// form-urlencoded UTF-8 content type declared in the POST below.
				var data = Encoding.UTF8.GetBytes(formValues.ToQueryString(false, false));

				// Comes from the "accessTokenUrl" config parameter, or the built-in default when
				// that is empty.
				string url = this.GetAccessTokenUrl(idp);
				string responseText;
				WebHeaderCollection responseHeaders;
				var responseStatusCode = httpClient.Request(url, out responseText, out responseHeaders, data, "POST", "application/x-www-form-urlencoded;charset=UTF-8", null);
								
				if (HttpStatusCode.OK == responseStatusCode)
				{
					var js = new JavaScriptSerializer();
					js.RegisterConverters(new JsonConverter[] { new JsonConverter() });

					// Deserialized as dynamic so that fields are read by name.
					dynamic jsonResponse = js.Deserialize(responseText, typeof(object));

					// Encoded here because AuthenticateUser appends the token to a query string
					// without encoding it again.
					dynamic accessToken = HttpUtility.UrlEncode(jsonResponse.access_token);

					// Sets the auth cookie before the optional redirect below, so the redirected
					// request already carries it.
					this.AuthenticateUser(httpClient, context, accessToken);

					// Decode state from redirectUri
					string[] decodedState = this.DecodeCompleteState(context);

					// redirectUrl is the decoded first part of the 'state' parameter. 
					if (decodedState != null && decodedState.Length == 2 && !string.IsNullOrEmpty(decodedState[0]))
					{
						// Redirect to the url we the client is supposed to redirect after authentication.
						context.Response.Redirect(decodedState[0], false);
					}
				}
				else
				{
					 // Any non-200 reply from the token endpoint becomes a 400 that includes the
					 // provider's response body.
					 throw new HttpException(400, "Error validating verification code. Google returned the following response: \"{0}\"".Arrange(responseText));
				}
			}
		}
		#endregion

		#region AuthenticateUser
		/// <summary>
		/// Retrieves the user's basic profile using the retrieved oAuth token.
		/// It will create a new NameValueCollection with some user claims which will be transformed later via claims transformation.
		/// </summary>
		/// <param name="httpClient"></param>
		/// <param name="context"></param>
		/// <param name="token"></param>
		protected virtual void AuthenticateUser(HttpClient httpClient, HttpContext context, string token)
		{
			string responseText;
			WebHeaderCollection responseHeaders;

			var idp = this.GetConfig();

			// The token arrives already URL-encoded from the caller and is appended as is.
			string url = this.GetBasicUserInfoUrl(idp) + "?access_token=" + token;
			var responseStatusCode = httpClient.Request(url, out responseText, out responseHeaders, null, "GET", "", null);

			if (HttpStatusCode.OK == responseStatusCode)
			{
				var js = new JavaScriptSerializer();
				js.RegisterConverters(new JsonConverter[] { new JsonConverter() });

				dynamic jsonResponse = js.Deserialize(responseText, typeof(object));

				NameValueCollection profileInfo = new NameValueCollection();
				// Profile fields are keyed by claim-type URIs. GetClaimsPrincipal turns this
				// collection into the principal under this provider's name.
				profileInfo["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier"] = jsonResponse.id;
				profileInfo["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"] = jsonResponse.name;
				profileInfo["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"] = jsonResponse.email;
				profileInfo["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname"] = jsonResponse.given_name;
				profileInfo["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname"] = jsonResponse.family_name;


				var principal = ClaimsManager.GetClaimsPrincipal(this.ProviderName, profileInfo);

				// Set the auth cookie.             
				this.SetAuthCookie(context, principal, false);
			}
			else
			{
				throw new HttpException(400, "Error validating access token.");
			}
		}
		#endregion

		#region URL utility methods.
		/// <summary>
		/// Returns the dialog url for requesting the oAuth token.
		/// </summary>
		/// <param name="config"></param>
		/// <returns></returns>
		protected virtual string GetOAuthDialogUrl(IdentityProviderElement config)
		{
			var url = config.Parameters["oAuthDialogUrl"]; //Redirect url
			// The config value wins; the default dialog address is used only when the parameter is
			// null or empty.
			if (url.IsNullOrEmpty()) url = "https://accounts.google.com/o/oauth2/auth";
			return url;
		}
		
		/// <summary>
		/// Returns the url for retrieving the accesToken.
		/// </summary>
		/// <param name="config"></param>
		/// <returns></returns>
		protected virtual string GetAccessTokenUrl(IdentityProviderElement config)
		{
			var url = config.Parameters["accessTokenUrl"]; //Access token url
			if (url.IsNullOrEmpty()) url = "https://accounts.google.com/o/oauth2/token";
			return url;
		}
		
		/// <summary>
		/// Returns the url for retieving the basic user profile.
		/// </summary>
		/// <param name="config"></param>
		/// <returns></returns>
		protected virtual string GetBasicUserInfoUrl(IdentityProviderElement config)
		{
			var url = config.Parameters["basicUserInfoUrl"]; //Basic user info url
			if (url.IsNullOrEmpty()) url = "https://www.googleapis.com/oauth2/v1/userinfo";
			return url;
		}

		#endregion

		#region Response validation methods
		protected virtual bool ValidateResponse(HttpContext context)
		{
			// An OAuth error callback carries "error" and optionally "error_description" in the
			// query string.
			var error = context.Request.QueryString["error"];
			if (!error.IsNullOrEmpty())
			{
				this.SendErrorMessage(context, error, context.Request.QueryString["error_description"]);
				return false;
			}

			return true;
		}

		protected virtual bool ValidateState(HttpContext context)
		{

			// Decode state from url
			string[] decodedState = this.DecodeCompleteState(context);

			if (decodedState != null && decodedState.Length == 2 && decodedState[1] == SecurityManager.ComputeSha256Hash(ClaimsManager.GetSessionId(context, false)))
			{
				return true;
			}

			// A mismatch throws a 400 rather than returning false.
			throw new HttpException(400, "Invalid client state.");
		}


		#endregion

		#region GetCallbackUrl
		protected override string GetIssuerUrl(HttpContext context)
		{
			// Decode state from url
			string[] decodedState = this.DecodeCompleteState(context);

			// Returns the first part whatever the part count is. The result is empty when the
			// state is missing or is not valid Base64.
			if (decodedState != null)
				return decodedState[0];

			return string.Empty;
		}

		private string EncodeCompleteState(HttpContext context, RelyingPartyElement relyingParty, string scheme, string callback, string state)
		{
			// The issuer handler is resolved by the lowercased scheme name and builds the URL the
			// user finally returns to.
			var issuerUrl = Sys.Resolve<IssuerHttpHandler>(scheme.ToLowerInvariant()).GetCallbackUrl(relyingParty, callback, state);

			string sessionHash = SecurityManager.ComputeSha256Hash(ClaimsManager.GetSessionId(context, false));
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(issuerUrl + @"::" + sessionHash));
		}

		private string[] DecodeCompleteState(HttpContext context)
		{
			string[] sep = new string[] { @"::" };
			string state = context.Request.QueryString["state"];
			if (string.IsNullOrEmpty(state))
				return null;

			byte[] decodedBytes;
			try
			{
				// Malformed Base64 yields null, which callers treat like a missing state.
				decodedBytes = Convert.FromBase64String(state);
			}
			catch (FormatException)
			{
				return null;
			}
			string decodedState = Encoding.UTF8.GetString(decodedBytes);

			// StringSplitOptions.None keeps empty parts. So "::hash" gives ["", hash], which can
			// pass ValidateState, while ProcessIdentityProviderResponse skips the redirect because
			// the first part is empty.
			return decodedState.Split(sep, StringSplitOptions.None);
		}

		public override string GetInitialUrl(HttpContext context, RelyingPartyElement relyingParty, string scheme, string callback, string state)
		{
			// Both arguments are needed to build the state: relyingParty and scheme select and
			// feed the issuer handler.
			if (relyingParty == null) throw new ArgumentNullException("relyingParty");
			if (scheme.IsNullOrEmpty()) throw new ArgumentNullException("scheme");

			string completeState = EncodeCompleteState(context, relyingParty, scheme, callback, state);

			string absoluteUrl = new Uri(HttpContext.Current.Request.Url, this.Url).AbsoluteUri;

			var idp = this.GetConfig();

			var sb = new StringBuilder();
			// response_type=code asks for an authorization code, which
			// ProcessIdentityProviderResponse later exchanges for a token. The encoded state
			// returns unchanged as the "state" query parameter.
			sb.Append(this.GetOAuthDialogUrl(idp)).Append("?client_id=").Append(idp.ClientId.UrlEncode())
				.Append("&redirect_uri=").Append(absoluteUrl.UrlEncode())
				.Append("&scope=").Append(idp.Scope.UrlEncode())
				.Append("&state=").Append(completeState.UrlEncode())
				.Append("&access_type=online")
				.Append("&approval_prompt=auto")
				.Append("&response_type=code");

			return sb.ToString();
		}

		#endregion
	}
}
