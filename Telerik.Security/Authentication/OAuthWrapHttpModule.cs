/*
 * HTTP module that authenticates requests with OAuth WRAP simple web tokens and turns them into
 * WIF session tokens. InitializeModule installs a process-wide session token handler once, hooks
 * AuthenticateRequest and EndRequest, and reads the WS-Federation service settings that set the
 * issuer (for a local issuer, also a built-in issuer configuration). On each request, a token in
 * the Authorization header, a verification code in the query string, or an error reason chooses
 * the path, and a verification code is exchanged with the issuer for an access token by POST.
 * Tokens are wrapped as BinarySecurityToken XML, validated by the WIF handlers and passed to the
 * session authentication module. At request end a 401 becomes a redirect to the issuer or a WRAP
 * challenge.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Microsoft.IdentityModel;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSFederation;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.SecurityTokenService;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Web;
using Microsoft.IdentityModel.Web.Configuration;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Platform.Core.Web;
using Telerik.Security.Authentication.SimpleWebTokens;
using Telerik.Security.Configuration;
using SessionSecurityToken = Microsoft.IdentityModel.Tokens.SessionSecurityToken;
using SessionSecurityTokenHandler = Microsoft.IdentityModel.Tokens.SessionSecurityTokenHandler;

#endregion

namespace Telerik.Security.Authentication
{
    /// <summary>
    /// Implements support for OAuth WRAP.
    /// </summary>
    public class OAuthWrapHttpModule : HttpModuleBase
    {
        /// <summary>
        /// Format for failed verification code exchanges: {0} gets the HTTP status code and {1} the
        /// wrap_error_reason.
        /// </summary>
        private const string StsErrorMessage = "The Security Token Service retuned an error. Error Code: {0}, Error Reason: {1}";

        /// <summary>
        /// Credentials built from the WIF service configuration; AuthenticateRequest takes its
        /// token handlers and its claims authentication manager from here.
        /// </summary>
        private readonly FederatedServiceCredentials wifCredentials = new FederatedServiceCredentials(FederatedAuthentication.ServiceConfiguration);

        /// <summary>
        /// Static so the session handler in InitializeModule is installed once per application
        /// domain, whatever the number of module instances; volatile keeps the unlocked first check
        /// reading the current value.
        /// </summary>
        private static volatile bool initialized;
        private static readonly object syncLock = new object();
        /// <summary>
        /// Set only for a local issuer; once set, GetIssuerConfig returns it instead of looking up
        /// the security configuration.
        /// </summary>
        private TokenIssuerElement issuerConfig;
        
        /// <summary>
        /// Prefix of the session token context; GetSessionTokenContext appends the issuer's
        /// sign-out URL to it.
        /// </summary>
        private static readonly string sessionTokenContextPrefix = 
            "(" + typeof(WSFederationAuthenticationModule).Name + ")";

        public string AuthenticationType 
        { 
            get;
            private set;
        }

        public string SignInQueryString 
        { 
            get;
            private set;
        }

        public Uri Issuer 
        { 
            get;
            private set;
        }

        public string SignOutQueryString 
        { 
            get;
            set;
        }

        public string SignOutReply 
        { 
            get;
            set;
        }

        /// <summary>
        /// Returns the cached local configuration if present. Otherwise it looks up the security
        /// token issuers by the given issuer, falling back to Issuer when the argument is empty or
        /// not an absolute URI. Calls in this class pass no argument, so the lookup uses Issuer.
        /// </summary>
        protected TokenIssuerElement GetIssuerConfig(string issuer = null)
        {
            if (this.issuerConfig != null)
            {
                return this.issuerConfig;
            }

            Uri issuerUri;
            
            if (string.IsNullOrEmpty(issuer) || !Uri.TryCreate(issuer, UriKind.Absolute, out issuerUri))
            {
                issuerUri = this.Issuer;
            }

            var section = Config.Get<SecurityConfig>();
            return section.SecurityTokenIssuers[issuerUri];
        }

        /// <summary>
        /// Links the HTTP module to a specific HTTP application event pipeline and registers all the necessary event handlers.
        /// </summary>
        /// <param name="context">The HTTP application that runs the current HTTP module.</param>
        protected override void InitializeModule(HttpApplication context)
        {
            //singleton initialization of ServiceConfiguration
            if (!initialized)
            {
                // Double-checked locking: the second check under the lock stops a second instance
                // from installing the handler again, and lockTaken makes Exit run only if Enter
                // actually took the lock.
                bool lockTaken = false;

                try
                {
                    Monitor.Enter(syncLock, ref lockTaken);
                    if (!initialized)
                    {
                        // Session cookies written by the replacement handler are compressed and
                        // encrypted through these transforms.
                        var cookieTransforms =
                            new List<CookieTransform>
                            (
                                new CookieTransform[] {
                                    new DeflateCookieTransform(),
                                    new EncryptionCookieTransform()
                                }
                            );

                        var cache = new MruSecurityTokenCache();
                        // The handler caches tokens in an MRU cache and gives session tokens a
                        // ten-hour default lifetime; AddOrReplace swaps it in for the configured
                        // session handler.
                        var sttWithCache = new SessionSecurityTokenHandler(cookieTransforms.AsReadOnly(), cache, TimeSpan.FromHours(10));
                        FederatedAuthentication.ServiceConfiguration.SecurityTokenHandlers.AddOrReplace(sttWithCache);

                        initialized = true;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(syncLock);
                    }
                }
            }

            // Event handlers are attached for every module instance, unlike the one-time handler
            // setup above.
            context.AuthenticateRequest += OnAuthenticateRequest;
            context.EndRequest += OnEndRequest;

            // Properties come from the WS-Federation service element named like this module's
            // service configuration.
            InitializePropertiesFromConfiguration(this.ServiceConfiguration.Name, context.Context);
        }

        protected virtual void InitializePropertiesFromConfiguration(string serviceName, HttpContext context)
        {
            ServiceElement serviceElement = MicrosoftIdentityModelSection.Current.ServiceElements.GetElement(serviceName);            
            
            this.InitializePropertiesFromConfiguration(serviceElement, context);
        }

        protected virtual void InitializePropertiesFromConfiguration(ServiceElement element, HttpContext context)
        {
            // Without a matching element every property stays null; with Issuer null, OnEndRequest
            // never challenges and GetSessionTokenContext throws.
            if (element == null)
            {
                return;
            }

            WSFederationAuthenticationElement wsFederationAuthenticationElement = element.FederatedAuthentication.WSFederation;
            
            this.AuthenticationType = wsFederationAuthenticationElement.AuthenticationType;
            this.SignInQueryString = wsFederationAuthenticationElement.SignInQueryString;
            this.SignOutReply = wsFederationAuthenticationElement.SignOutReply;
            this.SignOutQueryString = wsFederationAuthenticationElement.SignOutQueryString;
            
            // Issuer is set only for the WRAP authentication type with an issuer given; the other
            // settings are copied in every case.
            if (this.AuthenticationType == "WRAP" && !wsFederationAuthenticationElement.Issuer.IsNullOrEmpty())
            {
                string issuerUri = wsFederationAuthenticationElement.Issuer;

                // "localhost" or "." selects the local token service, which is registered on first
                // need; if it still cannot be found afterwards, initialization throws.
                if (issuerUri == "localhost" || issuerUri == ".")
                {
                    // Use local security token service for WRAPv0.9.
                    issuerUri = ClaimsManager.GetLocalService(context, "WRAPv0.9");
                    if (issuerUri.IsNullOrEmpty())
                    {
                        // Security token service hasn't been hooked up so it needs to be registered.
                        ClaimsManager.RegisterSecurityTokenService();
                        issuerUri = ClaimsManager.GetLocalService(context, "WRAPv0.9");
                        if (issuerUri.IsNullOrEmpty())
                        {
                            throw new InvalidOperationException("Local security token service could not be registered.");
                        }
                    }

                    this.Issuer = new Uri(issuerUri);
                    // Builds an in-memory issuer configuration for the local service, using the
                    // security configuration's decryption key as the symmetric key, and caches it
                    // for GetIssuerConfig.
                    this.issuerConfig = new TokenIssuerElement(new DummySection());
                    this.issuerConfig.ClientId = "uri:localhost";
                    this.issuerConfig.ClientSecret = "uri:localhost";
                    this.issuerConfig.SymmetricKey = Config.Get<SecurityConfig>().DecryptionKey;
                    this.issuerConfig.IssuerUri = this.Issuer;
                    this.issuerConfig.Scheme = "WRAPv0.9";
                }
                else
                {
                    var issuer = new Uri(issuerUri);
                    var section = Config.Get<SecurityConfig>();

                    // A remote issuer must have an entry among the security token issuers, so a
                    // bad setting fails at initialization rather than at the first request.
                    if (!section.SecurityTokenIssuers.ContainsKey(issuer))
                    {
                        throw new ConfigurationErrorsException("There is no configuration for Security Token Issuer \"{0}\".".Arrange(issuerUri));
                    }

                    this.Issuer = issuer;
                }
            }
        }

        /// <summary>
        /// The checks run in order, so an Authorization header wins over a verification code, which
        /// wins over an error reason; a request with none of them passes through untouched.
        /// </summary>
        protected virtual void OnAuthenticateRequest(object sender, EventArgs args)
        {
            var app = (HttpApplication)sender;
            var context = app.Context;
            var request = context.Request;

            // Access token set as request header.
            if (!request.Headers["Authorization"].IsNullOrEmpty())
            {
                this.HandleClientAppProfile(context);
            }
            // Access code return from security token service.
            else if (!request.QueryString["wrap_verification_code"].IsNullOrEmpty())
            {
                this.HandleWebAppProfile(context); 
            }
            // Oauth error reason
            else if (!request.QueryString["wrap_error_reason"].IsNullOrEmpty())
            { 
                this.OnErrorResponse(context, request.QueryString["wrap_error_reason"]);
            }
        }

        protected virtual void OnErrorResponse(HttpContext context, string errorReason)
        {
            var message = "The security token service returned an error: \"{0}\"".Arrange(errorReason);

            // Any error reason becomes a 500 HttpException that ends the request.
            throw new HttpException(500, message);
        }

        protected virtual void HandleClientAppProfile(HttpContext context)
        {
            // A header without a decodable token is ignored, leaving the request unauthenticated.
            var rawToken = SwtParser.ExtractAndDecodeAccessToken(context.Request.Headers["Authorization"]);
            if (!rawToken.IsNullOrEmpty())
            {
                // writeCookie is false, so the principal applies to this request only and no
                // session cookie is written.
                this.AuthenticateRequest(context, rawToken, false);
            }
        }

        /// <summary>
        /// Exchanges the verification code for an access token after checking the client state;
        /// ValidateState throws on a mismatch, so it never returns false here.
        /// </summary>
        protected virtual void HandleWebAppProfile(HttpContext context)
        {
            if (this.ValidateState(context))
            {
                string responseBody;
                WebHeaderCollection headers;
                var client = new HttpClient();
                
                // The callback is the current absolute URL minus the verification code and client
                // state, with any other query parameters put back; for
                // ".../page?x=1&wrap_verification_code=abc" only x=1 is carried over.
                var callback = context.Request.Url.AbsoluteUri;
                var index = callback.IndexOf('?');

                if (index != -1)
                {
                    callback = callback.Substring(0, index);                    
                }

                var queryString = new NameValueCollection(context.Request.QueryString);
                queryString.Remove("wrap_verification_code");
                queryString.Remove("wrap_client_state");

                if (queryString.Count > 0)
                {
                    callback += queryString.ToQueryString(true, true);
                }

                var issuerConfig = this.GetIssuerConfig();

                // The POST form carries the client id and secret from the issuer configuration,
                // the URL-encoded verification code and the callback.
                var formValues = new NameValueCollection();
                formValues["wrap_client_id"] = issuerConfig.ClientId;
                formValues["wrap_client_secret"] = issuerConfig.ClientSecret;
                formValues["wrap_verification_code"] = context.Request["wrap_verification_code"].UrlEncode();
                formValues["wrap_callback"] = callback;

                // UTF8 encoding is required by http://msdn.microsoft.com/en-us/library/windowsazure/gg185950.aspx.
                var formBytes = Encoding.UTF8.GetBytes(formValues.ToQueryString(false, false));

                var url = issuerConfig.IssuerUri.AbsoluteUri;
                // The response body is parsed as form-encoded values whether or not the exchange
                // succeeded.
                var statusCode = client.Request(url, out responseBody, out headers, formBytes, "POST", "application/x-www-form-urlencoded", null);

                var responseValues = HttpUtility.ParseQueryString(responseBody);

                // Verification code was exchanged successfully.
                if (HttpStatusCode.OK == statusCode)
                {
                    var accessToken = responseValues["wrap_access_token"];
                    // On success the token authenticates the request and writes a session cookie,
                    // and the browser is sent to the callback, a URL without code or state.
                    this.AuthenticateRequest(context, accessToken, true);
                    context.Response.Redirect(callback);
                }
                // Something went wrong.
                else
                {
                    var errorCode = responseValues["wrap_error_reason"];

                    // An expired code maps to 401, an invalid callback to 400, and any other
                    // reason, a missing one included, to 500.
                    switch (errorCode)
                    {
                        case "expired_verification_code":
                            throw new HttpException((int)HttpStatusCode.Unauthorized, StsErrorMessage.Arrange(statusCode, errorCode));
                        case "invalid_callback":
                            throw new HttpException((int)HttpStatusCode.BadRequest, StsErrorMessage.Arrange(statusCode, errorCode));
                        default:
                            throw new HttpException((int)HttpStatusCode.InternalServerError, StsErrorMessage.Arrange(statusCode, errorCode));
                    }
                }
            }
        }

        protected virtual bool ValidateState(HttpContext context)
        {
            // The client state must equal the session id that CreateSignInRequest sent to the
            // issuer; a missing or different value throws 400.
            var clientState = context.Request.QueryString["wrap_client_state"];
            
            if (clientState == this.GetSessionId(context))
            {
                return true;
            }

            throw new HttpException((int)HttpStatusCode.BadRequest, "Invalid client state.");
        }

        protected virtual void AuthenticateRequest(HttpContext context, string rawToken, bool writeCookie)
        {
            // The raw token is wrapped in XML so the default WIF handler collection, stored under
            // the empty key, can read and validate it.
            using (var xmlReader = this.GetTokenXmlReader(rawToken))
            {
                var securityTokenHandlers = this.wifCredentials.SecurityTokenHandlerCollectionManager[string.Empty];
                if (!securityTokenHandlers.CanReadToken(xmlReader))
                {
                    throw new ConfigurationErrorsException("There is no suitable token handler configured.");
                }

                var token = securityTokenHandlers.ReadToken(xmlReader);
                ClaimsIdentityCollection identities;

                try
                {
                    identities = securityTokenHandlers.ValidateToken(token);
                }
                catch (WebFaultException<HttpError> ex)
                {
                    // Marks the request so OnEndRequest adds a WRAP challenge instead of
                    // redirecting to the issuer; the fault is rethrown with its own status and
                    // description.
                    context.Items["wrap_token_exception"] = "thrown";

                    throw new HttpException((int)ex.StatusCode, ex.Detail.Description, ex);
                }

                var claimsPrincipal = new ClaimsPrincipal(identities);
                // The claims authentication manager receives the raw URL as the resource and may
                // return a transformed principal.
                var authenticatedPrincipal = this.wifCredentials.ClaimsAuthenticationManager.Authenticate(context.Request.RawUrl, claimsPrincipal);

                this.AuthenticatePrincipal(authenticatedPrincipal, writeCookie);
            }
        }

        /// <summary>
        /// Wraps the principal in a session token whose context carries the sign-out URL and hands
        /// it to the session authentication module; writeCookie decides whether a session cookie is
        /// written too.
        /// </summary>
        public virtual void AuthenticatePrincipal(IClaimsPrincipal principal, bool writeCookie)
        {
            // NOTE: Unlike WS-Fed it's up to the caller of the HttpModule to make sure the subject is
            //       valid to access the application. The WRAP nature means it simply converts said tokens
            //       into advanced cookies.
            var sam = FederatedAuthentication.SessionAuthenticationModule;
            var sessionToken = new SessionSecurityToken(principal, this.GetSessionTokenContext());

            // Session mode follows the session authentication module's setting.
            sessionToken.IsSessionMode = sam.IsSessionMode;
            sam.AuthenticateSessionSecurityToken(sessionToken, writeCookie);            
        }

        protected virtual string GetSessionTokenContext()
        {
            // A WRAP issuer from configuration is required, so this throws when initialization
            // left Issuer unset.
            if (this.Issuer == null)
            {
                throw new InvalidOperationException("Security token issuer hasn't been configured.");
            }

            string issuer = this.Issuer.AbsoluteUri;

            // The context is the prefix followed directly by the serialized WS-Federation sign-out
            // request for the issuer.
            return sessionTokenContextPrefix + GetFederationPassiveSignOutUrl(issuer, this.SignOutReply, this.SignOutQueryString);
        }

        /// <summary>
        /// Gets the URL that should be used by applications to sign-out of a passive federation provider specified by attribute Issuer.
        /// </summary>
        /// <param name="issuer">URL of the federation provider's sign-out page.</param>
        /// <param name="signOutReply">Parameter WREPLY in issuer's URL. Optional.</param>
        /// <param name="signOutQueryString">Additional parameters sent to issuer's URL. Optional.</param>
        /// <returns></returns>
        public static string GetFederationPassiveSignOutUrl(string issuer, string signOutReply, string signOutQueryString)
        {
            if (string.IsNullOrEmpty(issuer))
            {
                throw new ArgumentNullException("issuer");
            }

            // The reply is set only when given, and each pair from signOutQueryString becomes an
            // extra message parameter.
            var message = new SignOutRequestMessage(new Uri(issuer));
            if (!string.IsNullOrEmpty(signOutReply))
            {
                message.Reply = signOutReply;
            }

            if (!string.IsNullOrEmpty(signOutQueryString))
            {
                NameValueCollection parameters = HttpUtility.ParseQueryString(signOutQueryString);
                foreach (string key in parameters.Keys)
                    message.Parameters.Add(key, parameters[key]);
            }

            var output = new StringBuilder(128);
            using (var writer = new StringWriter(output, CultureInfo.InvariantCulture))
            {
                // Write serializes the sign-out request, parameters included, into the builder.
                message.Write(writer);
                return output.ToString();
            }
        }

        protected virtual XmlReader GetTokenXmlReader(string rawToken)
        {
            // The token is Base64-encoded inside a WS-Security BinarySecurityToken element whose
            // ValueType marks it as an SWT, which is what the handlers check before reading it.
            var binaryToken = new XElement(
                XNamespace.Get("http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd").GetName("BinarySecurityToken"),
                new XAttribute("ValueType", "http://schemas.xmlsoap.org/ws/2009/11/swt-token-profile-1.0"),
                new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"),
                rawToken.Base64Encode());

            return binaryToken.CreateReader();
        }

        protected virtual void OnEndRequest(object sender, EventArgs args)
        {
            var app = (HttpApplication)sender;

            // Only 401 responses with a configured issuer are handled; paths ending in "/Windows2"
            // keep their plain 401.
            if (app.Response.StatusCode == (int)HttpStatusCode.Unauthorized && 
                this.Issuer != null && 
                !app.Request.Url.AbsolutePath.EndsWith("/Windows2"))
            {
                var context = app.Context;

                var hasAuthZHeader = !app.Request.Headers["Authorization"].IsNullOrEmpty();

                // If there is no Authorization header redirect to the STS.
                if (!hasAuthZHeader && !context.Items.Contains("wrap_token_exception"))
                {
                    var returnUrl = this.GetRequestUrl(context, context.Request.Url.AbsoluteUri);                  

                    app.Response.Redirect(returnUrl, false);
                    app.CompleteRequest();
                }
                else 
                {
                    // Requests that sent a header, or whose token failed, get a WRAP challenge
                    // naming the issuer and client id instead.
                    var issuerConfig = this.GetIssuerConfig();
                    var scheme = "WRAP location=\"{0}\", client_id=\"{1}\"".Arrange(this.Issuer, issuerConfig.ClientId);

                    app.Response.AddHeader("WWW-Authenticate", scheme);
                }
            }
        }

        protected virtual string GetRequestUrl(HttpContext context, string callback)
        {
            var message = this.CreateSignInRequest(context, callback);
            return message.GetRequestUrl();
        }

        /// <summary>
        /// The sign-in request carries the issuer URI, client id, return URL and the session id as
        /// client state, which ValidateState checks on return.
        /// </summary>
        protected virtual WrapSignInRequestMessage CreateSignInRequest(HttpContext context, string callback)
        {
            var issuerConfig = this.GetIssuerConfig();
            var clientState = this.GetSessionId(context);
            var message = new WrapSignInRequestMessage(
                issuerConfig.IssuerUri, 
                issuerConfig.ClientId, 
                callback, 
                clientState,
                null);

            // Param overrides.
            var parameters = HttpUtility.ParseQueryString(this.SignInQueryString);
            // Extra parameters from SignInQueryString are added only for keys the message lacks,
            // so they never replace the built-in ones.
            foreach (string key in parameters.Keys)
            {
                if (!message.Parameters.ContainsKey(key))
                {
                    message.Parameters.Add(key, parameters[key]);
                }
            }

            return message;
        }

        /// <summary>
        /// Session id from ClaimsManager, used as the WRAP client state both when signing in and
        /// when validating the return.
        /// </summary>
        protected virtual string GetSessionId(HttpContext context)
        {
            return ClaimsManager.GetSessionId(context, false);
        }

        /// <summary>
        /// Empty section that serves only as the parent needed to construct the in-memory local
        /// issuer configuration.
        /// </summary>
        private class DummySection : ConfigSection
        {
        }
    }
}
