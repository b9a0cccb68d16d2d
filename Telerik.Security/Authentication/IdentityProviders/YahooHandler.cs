/*
 * Signs a user in through Yahoo with a three-legged OAuth 1.0 exchange. GetInitialUrl fetches a
 * request token with a plaintext signature. It caches the token secret and the Base64-encoded
 * return address under the request token, then returns the authorization address from Yahoo's
 * reply. When Yahoo calls back, ProcessIdentityProviderResponse takes and removes that cache entry
 * and trades the token and verifier for an access token. AuthenticateUser then fetches the profile
 * with an HMAC-SHA1 signed request, turns it into claims and sets the auth cookie. GetInitialUrl
 * must therefore run before the callback, and the callback must arrive within the cache lifetime.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.IdentityModel.Claims;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Telerik.Platform.Core;
using Telerik.Platform.Core.Converters;
using Telerik.Platform.Core.Logging;
using Telerik.Platform.Core.Web;
using Telerik.Security.Configuration;

namespace Telerik.Security.Authentication.IdentityProviders
{
    public class YahooHandler : IdentityProviderHandler
    {
	    /// <summary>
	    /// Cache entry kept between the two legs. It holds the request token secret needed to sign
	    /// the access-token request, and the return address as Base64 of UTF-8 text.
	    /// </summary>
	    private class SessionItem
	    {
		    #region Properties

		    public string TokenSecret { get; set; }
		    public string StateToken { get; set; }
		    #endregion
	    }

        /// <summary>
        /// Unix epoch used to compute OAuth timestamps as whole seconds since 1970 UTC.
        /// </summary>
        private static readonly DateTime epoch = new DateTime(1970, 1, 1);

        public YahooHandler(string providerName, string url)
            : base(providerName, url)
        {
        }

        protected override void ProcessIdentityProviderResponse(HttpContext context)
        {
	        // When Yahoo reports an error, ValidateResponse has already sent the error message, so
	        // nothing else happens here.
	        if (this.ValidateResponse(context))
	        {
		        var httpClient = new HttpClient();
		        var config = this.GetConfig();
		        var query = context.Request.QueryString;
		        var token = query["oauth_token"];
		        // The returned oauth_token is the key under which GetInitialUrl cached the
		        // session; a missing entry means it expired, was already consumed or was never
		        // issued.
		        var item = (SessionItem)Cache[token];
		        if (item == null)
			        throw new HttpException(400, "Authentication session has expired.");
		        // Removing the entry lets each request token complete only one callback; a
		        // repeated callback finds nothing and gets a 400.
		        Cache.Remove(token);
		        var callbackUrl = new Uri(HttpContext.Current.Request.Url, this.Url).AbsoluteUri;
		        var values = new NameValueCollection();
		        values["oauth_nonce"] = SecurityManager.GetRandomKey(32);
		        values["oauth_timestamp"] = Math.Floor((DateTime.UtcNow - epoch).TotalSeconds).ToString();
		        values["oauth_consumer_key"] = config.ClientId;
		        values["oauth_signature_method"] = "plaintext";
		        // Plaintext signature is the consumer secret and the request token secret joined
		        // by an already encoded ampersand, e.g. "abc" and "xyz" give "abc%26xyz".
		        values["oauth_signature"] = config.ClientSecret + "%26" + item.TokenSecret;
				values["oauth_version"] = "1.0";
				values["oauth_verifier"] = query["oauth_verifier"];
				values["oauth_token"] = token;
				values["oauth_callback"] = callbackUrl.UrlEncode();
				string responseBody;
				WebHeaderCollection responseHeaders;
		        var url = this.GetAccessTokenUrl(config) + values.ToQueryString(true, false);
		        // On success the body is form-encoded and carries the access token, its secret and
		        // the user's guid, which AuthenticateUser reads.
		        var result = httpClient.Request(url, out responseBody, out responseHeaders, null, "GET", String.Empty, null);
		        if (HttpStatusCode.OK == result)
		        {
			        values = HttpUtility.ParseQueryString(responseBody);
			        this.AuthenticateUser(httpClient, context, values);
			        // The return address is decoded and used only after AuthenticateUser has set
			        // the cookie; passing false to Redirect does not end the response.
			        var stateToken = Encoding.UTF8.GetString(Convert.FromBase64String(item.StateToken));
					context.Response.Redirect(stateToken, false);
		        }
		        else
			        throw new HttpException(400, "Error validating verification code. Yahoo returned the following response: \"{0}\"".Arrange(responseBody));
	        }
        }

        protected override string GetIssuerUrl(HttpContext context)
        {
	        // Reads the cache without removing the entry, so it still works before
	        // ProcessIdentityProviderResponse consumes it; an unknown or expired token yields an
	        // empty string.
	        string token = context.Request.QueryString["oauth_token"];
	        var item = (SessionItem)Cache[token];
	        if (item != null)
		        return Encoding.UTF8.GetString(Convert.FromBase64String(item.StateToken));
	        return String.Empty;
        }

	    /// <summary>
	    /// The HMAC key is the URL-encoded consumer secret and token secret joined by '&amp;'. A
	    /// null token secret formats as empty, so secret "abc" gives key "abc&amp;". The result is
	    /// the Base64 digest of the signature base.
	    /// </summary>
	    private static string GenerateSignature(string clientSecret, string tokenSecret, string signatureBase)
	    {
		    string consumerSecretString = null == clientSecret ? "" : UriUtility.UrlEncode(clientSecret);
		    string tokenSecretString = null == tokenSecret ? null : UriUtility.UrlEncode(tokenSecret);
		    string key = string.Format("{0}&{1}", consumerSecretString, tokenSecretString);
			var hmacsha1 = new HMACSHA1 {Key = Encoding.ASCII.GetBytes(key)};
		    return ComputeHash(hmacsha1, signatureBase);
	    }

	    /// <summary>
	    /// Data is converted with ASCII encoding, so any non-ASCII character becomes '?' before
	    /// hashing.
	    /// </summary>
	    private static string ComputeHash(HashAlgorithm hashAlgorithm, string data)
	    {
		    if (hashAlgorithm == null)
		    {
			    throw new ArgumentNullException("hashAlgorithm");
		    }

		    if (string.IsNullOrEmpty(data))
		    {
			    throw new ArgumentNullException("data");
		    }

		    byte[] dataBuffer = Encoding.ASCII.GetBytes(data);
		    byte[] hashBytes = hashAlgorithm.ComputeHash(dataBuffer);

		    return Convert.ToBase64String(hashBytes);
	    }

	    /// <summary>
	    /// Lists the same parameters AuthenticateUser sends, including format=json, because the
	    /// signature base must cover every query parameter of the request.
	    /// </summary>
	    protected virtual string GenerateSignatureBase(string httpMethod, string url, string consumerKey, string token, string timestamp, string nonce)
	    {
		    var collection = new List<KeyValuePair<string, string>>();
			collection.Add(new KeyValuePair<string, string>("format", "json"));
			collection.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey));
			collection.Add(new KeyValuePair<string, string>("oauth_nonce", nonce));
			collection.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"));
			collection.Add(new KeyValuePair<string, string>("oauth_timestamp", timestamp));
			collection.Add(new KeyValuePair<string, string>("oauth_token", token));
			collection.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));

		    return UriUtility.FormatParameters(httpMethod, new Uri(url), collection);
	    }

        protected virtual void AuthenticateUser(HttpClient httpClient, HttpContext context, NameValueCollection query)
        {
            string responseBody;
            WebHeaderCollection responseHeaders;
            var config = this.GetConfig();
			// The profile address template gets the user's guid from the access-token reply in
			// place of {0}.
			var url = this.GetUserProfileUrl(config).Arrange(query["xoauth_yahoo_guid"]);
			string consumerKey = config.ClientId;
            string consumerSecret = config.ClientSecret;
            string nonce = SecurityManager.GetRandomKey(32);
            string timestamp = Math.Floor((DateTime.UtcNow - epoch).TotalSeconds).ToString();
            // Token and secret come from the access-token reply, not from the cache, because this
            // request is signed with the access credentials.
            string token = query["oauth_token"];
            string secretToken = query["oauth_token_secret"];
			
			// Nonce, timestamp and token must be the very values placed in the query below, or the
			// signature Yahoo computes will not match.
			string signatureBase = this.GenerateSignatureBase("GET", url, consumerKey, token, timestamp, nonce);
			string signature = GenerateSignature(consumerSecret, secretToken, signatureBase);
	        var values = new NameValueCollection();
	        values["oauth_consumer_key"] = consumerKey;
	        // The Base64 signature can contain '+', '/' and '=', so it is URL-encoded before going
	        // into the query string.
	        values["oauth_token"] = token.UrlEncode();
	        values["oauth_signature_method"] = "HMAC-SHA1";
	        values["oauth_signature"] = signature.UrlEncode();
	        values["oauth_timestamp"] = timestamp;
	        values["oauth_nonce"] = nonce;
	        values["oauth_version"] = "1.0";
				values["format"] = "json";

            var result = httpClient.Request(url + values.ToQueryString(true, false), out responseBody, out responseHeaders, null, "GET", String.Empty, null);
            if (HttpStatusCode.OK == result)
            {
                var principal = this.GetClaimsPrincipal(responseBody);
                // Any non-OK reply throws before a cookie is set, so a failed profile call never
                // signs the user in.
                this.SetAuthCookie(context, principal, false);
            }
            else
                throw new HttpException(400, "Error validating access token. Yahoo returned the following response: " + responseBody);
        }

		private IClaimsPrincipal GetClaimsPrincipal(string responseBody)
		{
			Log.Write("Yahoo JSON response was:" + responseBody);
			var serializer = new JavaScriptSerializer();
			serializer.RegisterConverters(new[] {new JsonConverter()});
			// Members are read dynamically, so the expected shape (profile with guid, name,
			// emails, givenName, familyName) is checked only at run time.
			dynamic responseData = serializer.Deserialize(responseBody, typeof (object));
			NameValueCollection additionalClaims = new NameValueCollection();
			additionalClaims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier"] = responseData.profile.guid;
			additionalClaims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"] = responseData.profile.name;

			// Starts with the first address and replaces it with any entry flagged primary; if
			// several are flagged, the last one wins. An absent or empty list adds no email claim.
			if (responseData.profile.emails != null && responseData.profile.emails.Count > 0)
			{
				var email = responseData.profile.emails[0].handle;
				foreach(dynamic e in responseData.profile.emails)
				{
					if(e.primary != null && (bool)e.primary)
					{
						email = e.handle;
					}
				}
				additionalClaims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"] = email;
			}

			
			additionalClaims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname"] = responseData.profile.givenName;
			additionalClaims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname"] = responseData.profile.familyName;

			// The collected values are passed to ClaimsManager together with this provider's name
			// to build the principal.
			return ClaimsManager.GetClaimsPrincipal(ProviderName, additionalClaims);
		}

        protected virtual bool ValidateResponse(HttpContext context)
        {
	        // Only error_reason marks a failure; error_description is just forwarded as detail.
	        var error = context.Request.QueryString["error_reason"];
	        if (!error.IsNullOrEmpty())
	        {
		        this.SendErrorMessage(context, error, context.Request.QueryString["error_description"]);
		        return false;
	        }
	        return true;
        }

	    protected virtual string GetOAuthRequestTokenUrl(IdentityProviderElement config)
	    {
		    // Each endpoint getter reads an optional override from the provider's configuration
		    // parameters and falls back to Yahoo's endpoint when it is missing or empty.
		    var url = config.Parameters["oAuthRequestTokenUrl"];
		    if (url.IsNullOrEmpty())
				url = "https://api.login.yahoo.com/oauth/v2/get_request_token";
		    return url;
	    }

		protected virtual string GetUserAuthorizationUrl(IdentityProviderElement config)
	    {
		    var url = config.Parameters["oAuthUserAuthorizationUrl"];
		    if (url.IsNullOrEmpty())
				url = "https://api.login.yahoo.com/oauth/v2/request_auth";
		    return url;
	    }

		protected virtual string GetAccessTokenUrl(IdentityProviderElement config)
	    {
		    var url = config.Parameters["oAuthAccessTokenUrl"];
		    if (url.IsNullOrEmpty())
				url = "https://api.login.yahoo.com/oauth/v2/get_token";
		    return url;
	    }

		protected virtual string GetUserProfileUrl(IdentityProviderElement config)
	    {
		    // The fallback holds a {0} placeholder that AuthenticateUser fills with the user's
		    // guid, so an override needs one too.
		    var url = config.Parameters["userProfileUrl"];
		    if (url.IsNullOrEmpty())
				url = "https://social.yahooapis.com/v1/user/{0}/profile";
		    return url;
	    }

        public override string GetInitialUrl(HttpContext context, RelyingPartyElement relyingParty, string scheme, string callback, string state)
        {
            if (relyingParty == null)
                throw new ArgumentNullException("relyingParty");
            if (scheme.IsNullOrEmpty())
                throw new ArgumentNullException("scheme");
            var config = this.GetConfig();
			
            // The scheme selects the issuer handler that builds the relying party's callback
            // address. It is Base64-encoded here and decoded again in GetIssuerUrl and after
            // authentication.
            var stateToken = Sys.Resolve<IssuerHttpHandler>(scheme.ToLowerInvariant()).GetCallbackUrl(relyingParty, callback, state);
            stateToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(stateToken));
            
            string callbackUrl = new Uri(HttpContext.Current.Request.Url, this.Url).AbsoluteUri;
            var values = new NameValueCollection();
            values["oauth_nonce"] = SecurityManager.GetRandomKey(32);
            values["oauth_timestamp"] = Math.Floor((DateTime.UtcNow - epoch).TotalSeconds).ToString();
            values["oauth_consumer_key"] = config.ClientId;
			values["oauth_signature_method"] = "plaintext";
			// No token secret exists yet, so the plaintext signature is just the consumer secret
			// followed by an encoded ampersand.
			values["oauth_signature"] = config.ClientSecret + "%26";
            values["oauth_version"] = "1.0";
            values["oauth_callback"] = callbackUrl.UrlEncode();

            string responseBody;
            WebHeaderCollection responseHeaders;
            var httpClient = new HttpClient();
            var url = this.GetOAuthRequestTokenUrl(config) + values.ToQueryString(true, false);
            var result = httpClient.Request(url, out responseBody, out responseHeaders, null, "GET", String.Empty, null);
            if (HttpStatusCode.OK == result)
            {
	            values = HttpUtility.ParseQueryString(responseBody);
	            var item = new SessionItem {TokenSecret = values["oauth_token_secret"], StateToken = stateToken };
                // Keyed by the request token Yahoo echoes back as oauth_token. NotRemovable keeps
                // the cache from scavenging it, so only the cacheLifetime expiry or the callback
                // removes it.
                this.Cache.Add(values["oauth_token"], item, CacheItemPriority.NotRemovable, null, new Microsoft.Practices.EnterpriseLibrary.Caching.Expirations.AbsoluteTime(TimeSpan.FromSeconds(cacheLifetime)));
            }
            else
                throw new HttpException(400, "Yahoo returned an error.");
            // The authorization address comes from Yahoo's reply rather than from
            // GetUserAuthorizationUrl, and is null if the reply lacks it.
            return values["xoauth_request_auth_url"];
        }
    }
}
