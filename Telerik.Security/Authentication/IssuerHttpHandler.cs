/*
 * Base HTTP handler for the issuer's endpoints. ProcessRequest asks the subclass to parse a
 * SecurityTokenRequestMessage, checks it with ValidateRequest, then sends GET and POST to the
 * subclass and answers OPTIONS with an empty response. Validation accepts the client in one of
 * three ways: as the literal "uri:localhost" client, as a configured relying party, or as an
 * unknown client holding a refresh token. Along the way it fills in the message's symmetric key
 * and sign-in form. Failures go through ReturnError, which redirects GET callers with a
 * wrap_error_reason parameter or writes a 401/400 form-encoded body for other methods. Protected
 * helpers let subclasses authenticate the caller from the request identity or the forms cookie,
 * and otherwise redirect to an identity provider or to the sign-in form.
 */
namespace Telerik.Security.Authentication
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Security.Principal;
    using System.Text;
    using System.Web;
    using System.Web.Security;
    using Telerik.Configuration;
    using Telerik.Platform.Core;
    using Telerik.Security.Authentication.IdentityProviders;
    using Telerik.Security.Configuration;
    using Microsoft.IdentityModel.Claims;
    using Microsoft.Practices.EnterpriseLibrary.Caching;

    /// <summary>
    /// Provides core SIS functionality.
    /// </summary>
    public abstract class IssuerHttpHandler : IHttpHandler
    {
        #region Non-Static Members
        #region Private Members
        /// <summary>
        /// This is the default sign-in form, built once in the constructor from the relative
        /// service root and the configured SignIn service name. RedirectToSignInForm uses it when
        /// the message has no SignInForm.
        /// </summary>
        private readonly string signInFormUrl;
        private readonly object syncLock = new object();
        /// <summary>
        /// The lazy creation in the Cache property is double-checked under syncLock; volatile makes
        /// the assigned reference visible to threads that skip the lock.
        /// </summary>
        private volatile ICacheManager cache;
        private string url;
        private string schemeName;

        /// <summary>
        /// ProcessRequest calls this only after ValidateRequest has returned true and the
        /// upper-cased method is GET.
        /// </summary>
        protected abstract void ProcessGetRequest(HttpContext context, SecurityTokenRequestMessage message);

        /// <summary>
        /// ProcessRequest calls this only after ValidateRequest has returned true and the
        /// upper-cased method is POST.
        /// </summary>
        protected abstract void ProcessPostRequest(HttpContext context, SecurityTokenRequestMessage message);

        /// <summary>
        /// This runs first on every request. Its result goes unchanged to ValidateRequest and then
        /// to the process methods, so what it returns must suit all of them.
        /// </summary>
        protected abstract SecurityTokenRequestMessage GetRequestMessage(HttpContext context);
        #endregion
        #region Public Members
        /// <summary>
        /// Both arguments must be non-empty; an empty string throws just like null. The
        /// configuration is read here for the sign-in service name, so it must be loadable when the
        /// handler is constructed.
        /// </summary>
        public IssuerHttpHandler(string scheme, string url)
        {
            if (String.IsNullOrEmpty(scheme))
                throw new ArgumentNullException("providerName");

            if (String.IsNullOrEmpty(url))
                throw new ArgumentNullException("url");

            Url = url;
            SchemeName = scheme;
            this.signInFormUrl = ClaimsManager.RelativeServiceRoot + Config.Get<SecurityConfig>().ServiceNames.SignIn;
        }

        /// <summary>
        /// Returning true lets ASP.NET serve many requests with one instance, so per-request data
        /// has to travel in the HttpContext or the message, never in instance fields.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public virtual string Url
        {
            get { return url; }
            set { url = value; }
        }

        public virtual String SchemeName
        {
            get { return schemeName; }
            set { schemeName = value; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var msg = GetRequestMessage(context);

            // When validation fails, ValidateRequest has already written the error or redirect, so
            // nothing more is done here.
            if (ValidateRequest(context, msg))
            {
                // The method is upper-cased first, so "get" and "GET" are dispatched alike.
                string httpMethod = context.Request.HttpMethod.ToUpperInvariant();
                switch (httpMethod)
                {
                    // OPTIONS ends with an empty response, and only after the request has passed
                    // validation.
                    case "OPTIONS":
                        return;
                    case "GET":
                        ProcessGetRequest(context, msg);
                        break;
                    case "POST":
                        ProcessPostRequest(context, msg);
                        break;
                    default:
                        // Any other verb, for example PUT, yields a 400 HttpException.
                        throw new HttpException((int)HttpStatusCode.BadRequest, "Unsupported HTTP method. Supported methods are: (GET, POST and OPTIONS).");
                }
            }
        }

        /// <summary>
        /// This looks up the relying party by client id and forwards to the overload below. That
        /// base overload throws NotSupportedException, so a subclass must override it before either
        /// overload is usable.
        /// </summary>
        public virtual string GetCallbackUrl(string clientId, string callback = "", String state = "")
        {
            return GetCallbackUrl(Config.Get<SecurityConfig>().RelyingParties[clientId], callback, state);
        }

        public virtual String GetCallbackUrl(RelyingPartyElement config, string callback = "", String state = "")
        {
            throw new NotSupportedException("This method is not supported in this HTTP handler.");
        }
        #endregion
        #region Methods
        protected virtual bool ValidateRequest(HttpContext context, SecurityTokenRequestMessage msg)
        {
            RelyingPartyElement relyingParty;
            // The literal local client skips the relying-party lookup. A secret is optional for
            // it, but if one is given it must equal the same literal.
            if (msg.ClientId == "uri:localhost")
            {
                if (!msg.ClientSicret.IsNullOrEmpty())
                {
                    if (msg.ClientSicret != "uri:localhost")
                    {
                        ReturnError(context, msg, "invalid_client_id");
                        return false;
                    }
                }
                if (msg.Callback != null)
                {
                    Uri uri = context.Request.Url;
                    if (!uri.Authority.Equals(msg.Callback.Authority, StringComparison.OrdinalIgnoreCase))
                    {
                        ReturnError(context, msg, "callback_not_registered");
                        return false;
                    }
                }
                // The local client's symmetric key comes from the configured DecryptionKey, read
                // as a hex string.
                msg.SymmetricKey = SecurityManager.HexToByte(Config.Get<SecurityConfig>().DecryptionKey);
                // A non-empty error_reason query value is passed on to the client as the error,
                // even when every other check has passed.
                if (!context.Request.QueryString["error_reason"].IsNullOrEmpty())
                {
                    ReturnError(context, msg, context.Request.QueryString["error_reason"]);
                    return false;
                }
                return true;
            }

            if (Config.Get<SecurityConfig>().RelyingParties.TryGetValue(msg.ClientId, out relyingParty))
            {
                // The secret is compared only when one is supplied; an empty secret skips the
                // check.
                if (!msg.ClientSicret.IsNullOrEmpty())
                {
                    if (msg.ClientSicret != relyingParty.ClientSecret)
                    {
                        ReturnError(context, msg, "invalid_client_id");
                        return false;
                    }
                }
                // This runs before the callback check, so a party without a usable key is rejected
                // even if its callback is valid. On success the message carries the decoded key.
                if (!ValidateSymmetricKey(msg, relyingParty))
                {
                    ReturnError(context, msg, "invalid_or_missing_symmetric_key");
                    return false;
                }
                // A missing callback is allowed; one that is present must fall under a registered
                // reply URI.
                if (msg.Callback != null && !ValidateCallback(msg, relyingParty))
                {
                    ReturnError(context, msg, "callback_not_registered");
                    return false;
                }
                if (relyingParty.SignInFormUrl != null)
                {
                    if (relyingParty.SignInFormUrl.IsAbsoluteUri)
                    {
                        msg.SignInForm = relyingParty.SignInFormUrl;
                    }
                    else
                    {
                        if (msg.Callback != null)
                        {
                            msg.SignInForm = new Uri(msg.Callback, relyingParty.SignInFormUrl);
                        }
                    }
                }
                if (!context.Request.QueryString["error_reason"].IsNullOrEmpty())
                {
                    ReturnError(context, msg, context.Request.QueryString["error_reason"]);
                    return false;
                }
                return true;
            }
            else if (!msg.RefreshToken.IsNullOrEmpty())
            {
                // An unknown client id is accepted when it has a refresh token. No secret, key or
                // callback is checked, and no symmetric key is set on the message.
                return true;
            }

            ReturnError(context, msg, "invalid_client_id");
            return false;
        }

        /// <summary>
        /// For GET, the error goes through ReturnResponse as wrap_error_reason, either as a
        /// redirect or as an HTML page. Other methods get a form-encoded body written directly.
        /// </summary>
        protected virtual void ReturnError(HttpContext context, SecurityTokenRequestMessage msg, String error)
        {
            if (context.Request.HttpMethod == "GET")
            {
                ReturnResponse(context, msg, "wrap_error_reason", error);
            }
            else
            {
                var response = context.Response;
                // Only "invalid_client_id" and the literal "401" map to 401 with a WRAP challenge
                // and the wrap_token_exception context flag; any other error string yields 400.
                if (error == "invalid_client_id" || error == "401" /* Unautorized error code */)
                {
                    context.Items["wrap_token_exception"] = "thrown";
                    response.StatusCode = 401;
                    response.AppendHeader("WWW-Authenticate", "WRAP");
                }
                else
                {
                    response.StatusCode = 400;
                }
                response.ContentType = "application/x-www-form-urlencoded";
                response.Write("wrap_error_reason=" + error);
                // This ends the ASP.NET pipeline after the body is written, skipping the events
                // that later modules would handle.
                context.ApplicationInstance.CompleteRequest();
            }
        }

        /// <summary>
        /// Values are URL-encoded when stored in the collection, and the client state is echoed
        /// back as wrap_client_state. With a callback the browser is redirected there; without one
        /// an HTML page is rendered instead.
        /// </summary>
        protected virtual void ReturnResponse(HttpContext context, SecurityTokenRequestMessage msg, String responseParam, String responseValue)
        {
            var parameters = new NameValueCollection();
            parameters[responseParam] = responseValue.UrlEncode();
            if (!msg.ClientState.IsNullOrEmpty()) parameters["wrap_client_state"] = msg.ClientState.UrlEncode();

            if (msg.Callback != null)
            {
                String redirectUrl = msg.Callback.AbsoluteUri + parameters.ToQueryString(true, false);
                // Redirect with true ends the response, which in ASP.NET raises
                // ThreadAbortException, so no code after this call runs.
                context.Response.Redirect(redirectUrl, true);
            }
            else
            {
                RednderHtmlResponse(context, parameters);
            }
        }

        /// <summary>
        /// A party with no key fails. Base64 encoding is decoded as Base64 and every other encoding
        /// as hex; for example, hex "0A1B" gives the bytes 0x0A and 0x1B.
        /// </summary>
        protected virtual bool ValidateSymmetricKey(SecurityTokenRequestMessage msg, RelyingPartyElement el)
        {
            if (String.IsNullOrEmpty(el.SymmetricKey)) return false;

            try
            {
                byte[] key;
                if (el.Encoding == BinaryEncoding.Base64)
                    key = Convert.FromBase64String(el.SymmetricKey);
                else
                    key = SecurityManager.HexToByte(el.SymmetricKey);

                msg.SymmetricKey = key;
                return true;
            }
            catch (Exception ex)
            {
                Exception newException;
                // Decoding failures go through the IgnoreAndLog policy. When the policy asks for a
                // rethrow, the original or the replacement exception propagates; otherwise the key
                // is treated as invalid.
                if (Exceptions.HandleException(ex, "IgnoreAndLog", out newException))
                {
                    if (newException == null)
                        throw;
                    throw newException;
                }
                return false;
            }
        }

        protected virtual bool ValidateCallback(SecurityTokenRequestMessage msg, RelyingPartyElement el)
        {
            foreach (UriElement callback in el.ReplyUris)
            {
                if (callback.Uri.IsBaseOf(msg.Callback))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This is used when there is no callback URL. A registered DelegateHtmlResponse replaces
        /// the built-in page entirely.
        /// </summary>
        protected virtual void RednderHtmlResponse(HttpContext context, NameValueCollection response)
        {
            //Render Desktop App HTML response.
            if (OAuthWrapHandler.DelegateHtmlResponse != null)
            {
                OAuthWrapHandler.DelegateHtmlResponse(context, response);
            }
            else
            {
                var queryParms = new StringBuilder();
                var html = new StringBuilder();
                var value = response["wrap_verification_code"];
                // The code shown is the verification code, or the error reason when there is none;
                // the client state is shown only together with one of them.
                if (value.IsNullOrEmpty())
                {
                    value = response["wrap_error_reason"];
                }
                if (!value.IsNullOrEmpty())
                {
                    queryParms.Append("code=").Append(value);
                    html.AppendLine("<dl>").Append("<dt>Verification Code:</dt>").Append("<dd>").Append(HttpUtility.HtmlEncode(value)).AppendLine("</dd>");
                    value = response["wrap_client_state"];
                    if (!value.IsNullOrEmpty())
                    {
                        queryParms.Append(", state=").Append(value);
                        html.Append("<dt>Client State:</dt>").Append("<dd>").Append(HttpUtility.HtmlEncode(value)).AppendLine("</dd>");
                    }

                    html.AppendLine("</dl>");
                }
                var values = new StringBuilder();
                values.Append("{");

                // Every parameter becomes a JSON property, with wrap_ names shortened and values
                // URL-decoded and then JavaScript-escaped. For example,
                // wrap_verification_code=ab%2Bc becomes "code":"ab+c".
                foreach (string item in response.Keys)
                {
                    string name;
                    switch (item)
                    {
                        case "wrap_client_state":
                            name = "state";
                            break;
                        case "wrap_verification_code":
                            name = "code";
                            break;
                        case "wrap_error_reason":
                            name = "error";
                            break;
                        case "wrap_access_token":
                            name = "accessToken";
                            break;
                        case "wrap_refresh_token":
                            name = "refreshToken";
                            break;
                        default:
                            name = item;
                            break;
                    }
                    value = response[item];
                    // A length above 1 means a property has already been written after the opening
                    // brace, so a comma is needed first.
                    if (values.Length > 1)
                        values.Append(",");
                    values.Append("\"").Append(HttpUtility.JavaScriptStringEncode(name)).Append("\":\"").Append(HttpUtility.JavaScriptStringEncode(value.UrlDecode())).Append("\"");
                }
                values.Append("}");

                var assembly = typeof(SignInFormHandler).Assembly;
                // The embedded VerificationCode.htm template receives the three built strings
                // through Arrange in this order: the code/state text, the JSON object, then the
                // HTML list.
                var template = assembly.GetManifestResourceString("Telerik.Security.Authentication.VerificationCode.htm");
                context.Response.Write(template.Arrange(queryParms.ToString(), values.ToString(), html.ToString()));
            }
        }

        protected virtual String GetIssuerName(HttpContext context)
           {
            var issuer = context.Request.Url.AbsoluteUri;
            var pos = issuer.IndexOf('?');
            return pos == -1 ? issuer : issuer.Substring(0, pos);
        }

        protected virtual bool ValidateUser(String username, String password, String domain = "")
        {
            return ClaimsManager.ValidateUser(username, password, domain);
        }

        /// <summary>
        /// This tries the user of an already authenticated request first, turned into a claims
        /// principal if needed, and then the forms cookie. With no principal, a stored
        /// identity-provider cookie sends a known relying party's caller to that provider, and
        /// otherwise the caller goes to the sign-in form. Both redirects end the request, so null
        /// comes back only when the provider cookie is set but the client id is unknown.
        /// </summary>
        protected virtual IClaimsPrincipal AuthenticateRequest(HttpContext context, SecurityTokenRequestMessage message, String authenticationType = "")
        {
            IClaimsPrincipal principal;
            if (context.Request.IsAuthenticated)
            {
                principal = context.User as IClaimsPrincipal;
                if (principal == null)
                    principal = ClaimsPrincipal.CreateFromHttpContext(context, true);
            }
            else
            {
                principal = ProcessCookies(context, authenticationType);
            }
            if (principal == null)
            {
                var idenProv = context.Request.Cookies[IdentityProviderHandler.IdentityProviderCookieName];
                if (idenProv != null && !String.IsNullOrEmpty(idenProv.Value))
                {
                    RelyingPartyElement relyingParty;
                    var security = Config.Get<SecurityConfig>();
                    if (security.RelyingParties.TryGetValue(message.ClientId, out relyingParty))
                    {
                        // The cookie value, lower-cased, is used as the container registration
                        // name of the provider handler.
                        var provider = Sys.Resolve<IdentityProviderHandler>(idenProv.Value.ToLowerInvariant());
                        var redirectUrl = provider.GetInitialUrl(context, relyingParty, SchemeName, message.Callback == null ? null : message.Callback.AbsoluteUri, message.ClientState);
                        context.Response.Redirect(redirectUrl, true);
                    }
                }
                else
                {
                    RedirectToSignInForm(context, message);
                }
            }
            return principal;
        }

        /// <summary>
        /// Gets the claims principal for the specified user.
        /// </summary>
        /// <param name="username">Name of the user</param>
        /// <param name="authenticationType">Authentication type of the principal</param>
        /// <param name="issuer">Name of the issuer</param>
        /// <param name="domain">Domain of the user</param>
        /// <returns>The claims principal</returns>
        protected virtual IClaimsPrincipal GetClaimsPrincipal(String username, String authenticationType, String issuer, String domain = "")
        {
            return ClaimsManager.GetClaimsPrincipal(username, authenticationType, issuer, domain);
        }

        protected virtual void RedirectToSignInForm(HttpContext context, SecurityTokenRequestMessage message)
        {
            var sb = new StringBuilder();
            if (message.SignInForm != null)
            {
                sb.Append(message.SignInForm.AbsoluteUri);
                if (message.Callback != null)
                {
                    if (message.SignInForm.Query.IsNullOrEmpty())
                        sb.Append("?");
                    else
                        sb.Append("&");
                    sb.Append("ReturnUrl=").Append(message.Callback.AbsoluteUri.UrlEncode());
                }
            }
            else
            {
                sb.Append(signInFormUrl)
                    .Append("?ReturnUrl=")
                    .Append(context.Request.RawUrl.UrlEncode());
            }

            context.Response.Redirect(sb.ToString(), true);
        }

        protected virtual IClaimsPrincipal ProcessCookies(HttpContext context, String authenticationType)
        {
            // This returns null when the forms cookie is absent, empty, undecryptable or expired.
            // A Decrypt failure thrown as HttpException counts as no ticket.
            var cookie = context.Request.Cookies[FormsAuthentication.FormsCookieName];
            if (cookie != null && !String.IsNullOrEmpty(cookie.Value))
            {
                FormsAuthenticationTicket ticket;
                try
                {
                    ticket = FormsAuthentication.Decrypt(cookie.Value);
                }
                catch (HttpException)
                {
                    ticket = null;
                }
                if (ticket != null && !ticket.Expired)
                {
                    if (FormsAuthentication.SlidingExpiration)
                    {
                        // With sliding expiration, a ticket past half its lifetime is reissued. A
                        // different instance means it was renewed, so the cookie is rewritten.
                        var renewedTicket = FormsAuthentication.RenewTicketIfOld(ticket);
                        if (renewedTicket != ticket)
                            RenewCookie(context, renewedTicket);
                    }

                    // UserData, when set, is a key into the validation-codes cache for a stored
                    // principal. On a miss or an empty UserData, the principal is rebuilt from the
                    // ticket name, with this request's URL minus its query as the issuer.
                    IClaimsPrincipal principal = ticket.UserData.IsNullOrEmpty() ? null : (IClaimsPrincipal)Cache[ticket.UserData];
                    if (principal == null && !String.IsNullOrEmpty(ticket.Name))
                    {
                        String issuer = GetIssuerName(context);
                        principal = GetClaimsPrincipal(ticket.Name, authenticationType, issuer);
                    }
                    return principal;
                }
            }

            return null;
        }

        /// <summary>
        /// The new cookie copies the forms-authentication settings, and only a persistent ticket
        /// gets an expiry, so others stay session cookies. Removing the old one first leaves a
        /// single forms cookie in the response.
        /// </summary>
        protected virtual void RenewCookie(HttpContext context, FormsAuthenticationTicket ticket)
        {
            string encryptedTicket = FormsAuthentication.Encrypt(ticket);
            var cookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket);
            cookie.Path = ticket.CookiePath;
            if (ticket.IsPersistent)
                cookie.Expires = ticket.Expiration;
            cookie.Secure = FormsAuthentication.RequireSSL;
            cookie.HttpOnly = true;
            if (FormsAuthentication.CookieDomain != null)
                cookie.Domain = FormsAuthentication.CookieDomain;

            context.Response.Cookies.Remove(cookie.Name);
            context.Response.Cookies.Add(cookie);
        }

        protected ICacheManager Cache
        {
            get
            {
                if (cache == null)
                {
                    lock (syncLock)
                    {
                        // The second null check stops two threads that both saw null from
                        // configuring and fetching the cache twice.
                        if (cache == null)
                        {
                            ClaimsManager.ConfigureValidationCodesCache();
                            cache = Sys.GetCacheManager(SecurityConst.ValidationCodesCacheName);
                        }
                    }
                }
                return cache;
            }
        }
        #endregion
        #endregion
    }
}
