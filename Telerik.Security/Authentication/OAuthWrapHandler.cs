/*
 * Implements an OAuth WRAP issuer endpoint on top of IssuerHttpHandler. A GET authenticates the
 * user and lets TransformClaims subscribers replace the principal. It then stores a one-time
 * verification code in the inherited Cache, together with the principal and refresh-token fields.
 * The code is either redirected to the client's callback or, when there is no callback, rendered
 * with an access token. A POST is routed by DetermineProfile according to which wrap_ fields are
 * present; the successful paths end in ReturnAccessToken. That method issues a Simple Web Token
 * through SwtIssuer, signed with msg.SymmetricKey, and adds an encrypted refresh token that
 * HandleRefreshToken can later exchange.
 */
using System;
using System.Collections.Specialized;
using System.IdentityModel.Tokens;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Security.Authentication.SimpleWebTokens;
using Telerik.Security.Configuration;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.SecurityTokenService;

namespace Telerik.Security.Authentication {
    public class OAuthWrapHandler : IssuerHttpHandler {

        /// <summary>
        /// Sent as the message of the HTTP 400 that GetRequestMessage raises when wrap_callback
        /// cannot be parsed as a Uri.
        /// </summary>
        private const string InvalidCallback = "Invalid wrap_callback parameter. The parameter must be absolute URI.";

        public static Action<HttpContext, NameValueCollection> DelegateHtmlResponse { get; set; }

        /// <summary>
        /// Seconds a verification code stays in the cache; it is also the "expires" window of the
        /// refresh fields cached with the code.
        /// </summary>
        private readonly int verificationCodeLifetime;

        /// <summary>
        /// Seconds added to the current Unix time for the "expires" field of refresh tokens
        /// returned with access tokens: 30 * 24 * 3600 = 2,592,000 s, i.e. 30 days.
        /// </summary>
        private readonly int refreshTokenLifetime;

        /// <summary>
        /// Raised before redirecting to the callback; a subscriber that sets CancelRedirect stops
        /// this handler from redirecting or writing anything further.
        /// </summary>
        public static event EventHandler<CallbackRedirectArgs> CallbackRedirect;

        /// <summary>
        /// Subscribers may replace or null the principal; a null result makes the GET request
        /// answer user_denied.
        /// </summary>
        public static event EventHandler<TransformClaimsArgs> TransformClaims;

        public OAuthWrapHandler(string scheme, string url) :
            base(scheme, url) {
            this.verificationCodeLifetime = 300; // seconds
            this.refreshTokenLifetime = 30 * 24 * 3600; // seconds
        }

        protected override void ProcessGetRequest(HttpContext context, SecurityTokenRequestMessage message) {
            var principal = AuthenticateRequest(context, message, "WRAP");
            principal = OnTransformClaims(principal, message.ClientId);
            // The check comes after the transformation, so a subscriber can deny a user or supply
            // a principal.
            if (principal == null) {
                ReturnError(context, message, "user_denied");
                return;
            }
            // The code and principal are cached here and redeemed later by a POST through
            // ValidateVerificationCode.
            var code = GetVerificaitonCode(message, principal, verificationCodeLifetime);
            if (message.Callback != null) {
                if (OnCallbackRedirect(context, code, message.Callback, message.ClientState)) {
                    var connector = new NameValueCollection();
                    connector["wrap_verification_code"] = code;
                    if (!message.ClientState.IsNullOrEmpty())
                        connector["wrap_client_state"] = message.ClientState.UrlEncode();
                    string callback = message.Callback.AbsoluteUri;
                    // A callback that already has a query string gets the parameters joined with
                    // "&"; otherwise they start the query with "?".
                    bool hadQuery = callback.Contains('?');
                    callback += connector.ToQueryString(hadQuery ? "&" : "?", false);
                    context.Response.Redirect(callback);
                }
            }
            else {
                // Without a callback, the access-token fields and the verification code are
                // rendered as an HTML response instead of a redirect.
                NameValueCollection res = GetAccessTokenResponse(principal, message);
                res["wrap_verification_code"] = code;
                RednderHtmlResponse(context, res);
            }
        }

        protected override void ProcessPostRequest(HttpContext context, SecurityTokenRequestMessage message) {
            // DetermineProfile throws HTTP 400 when no profile matches. The web-app and rich-app
            // profiles both redeem a verification code.
            switch (DetermineProfile(context, message)) {
                case Profile.DelegationWebApp:
                case Profile.DelegationRichApp :
                    HandleWebApp(context, message);
                    break;
                case Profile.DelegationPassword:
                    HandleDelegationPassword(context, message);
                    break;
                case Profile.Assertion:
                    HandleAssertion(context, message);
                    break;
                case Profile.ClientPassword:
                    HandleClientPassword(context, message);
                    break;
                case Profile.RefreshToken:
                    HandleRefreshToken(context, message);
                    break;
            }
        }

        protected override SecurityTokenRequestMessage GetRequestMessage(HttpContext context) {
            NameValueCollection content;
            // POST requests are read from the form, others from the query string. Each missing
            // field becomes an empty string, so later IsNullOrEmpty checks treat absent and empty
            // alike.
            if (context.Request.RequestType == "POST")
                content = context.Request.Form;
            else
                content = context.Request.QueryString;
            var msg = new SecurityTokenRequestMessage{
                ClientId = content["wrap_client_id"] ?? String.Empty, 
                ClientState = content["wrap_client_state"] ?? String.Empty,
                Scope = content["wrap_scope"] ?? String.Empty,
                ClientSicret = content["wrap_client_secret"] ?? String.Empty,
                Username = content["wrap_username"] ?? content["wrap_name"] ?? String.Empty,
                Password = content["wrap_password"] ?? String.Empty,
                VerificationCode = content["wrap_verification_code"] ?? String.Empty,
                AssertionFormat = content["wrap_assertion_format"] ?? String.Empty,
                Assertion = content["wrap_assertion"] ?? String.Empty,
                RefreshToken = content["wrap_refresh_token"] ?? String.Empty
            };
            try {
                // new Uri throws UriFormatException for a relative or malformed string, which
                // becomes HTTP 400 with InvalidCallback.
                string callback = content["wrap_callback"];
                if (!callback.IsNullOrEmpty())
                    msg.Callback = new Uri(callback);
            }
            catch (UriFormatException formatExc) {
                throw new HttpException(400, InvalidCallback, formatExc);
            }
            return msg;
        }

        protected override bool ValidateRequest(HttpContext context, SecurityTokenRequestMessage msg) {
            // A request with no client id but with a username and password skips the base
            // validation. DetermineProfile then classifies it as ClientPassword (or Assertion if
            // an assertion is sent), and both answer wrap_profile_not_supported.
            if (msg.ClientId.IsNullOrEmpty() && !msg.Password.IsNullOrEmpty() && !msg.Username.IsNullOrEmpty())
                return true;
            return base.ValidateRequest(context, msg);
        }

        /// <summary>
        /// Cache value keyed by verification code. RefreshToken carries the client_id and expires
        /// fields that ValidateVerificationCode checks.
        /// </summary>
        protected class ValidationCodeCacheItem {

            public IClaimsPrincipal Principal { get; set; }

            public NameValueCollection RefreshToken { get; set; }
        }

        protected virtual void HandleWebApp(HttpContext context, SecurityTokenRequestMessage msg) {
            // ValidateVerificationCode writes its own error and returns null, so nothing more is
            // written here on failure.
            var principal = ValidateVerificationCode(context, msg);
            if (principal != null) {
                ReturnAccessToken(context, principal, msg);
            }
        }

        protected virtual void ReturnAccessToken(HttpContext context, IClaimsPrincipal principal, SecurityTokenRequestMessage msg) {
            NameValueCollection output = GetAccessTokenResponse(principal, msg);
            context.Response.ContentType = "application/x-www-form-urlencoded";
            context.Response.Write(output.ToQueryString(false, false));
        }

        protected virtual NameValueCollection GetAccessTokenResponse(IClaimsPrincipal principal, SecurityTokenRequestMessage msg) {
            // SwtIssuer.GetScope takes AppliesTo (the client id) as the audience and the
            // BinaryExchange data as the signing key. msg.SymmetricKey must therefore be set
            // before this call.
            var request = new RequestSecurityToken {
                AppliesTo = new EndpointAddress(msg.ClientId),
                RequestType = RequestTypes.Issue,
                TokenType = "http://schemas.microsoft.com/ws/2010/07/identitymodel/tokens/swt",
                BinaryExchange = new BinaryExchange(msg.SymmetricKey, new Uri("http://www.w3.org"))
            };
            if (msg.Callback != null)
                request.ReplyTo = msg.Callback.AbsoluteUri;
            var issuer = new SwtIssuer(new SwtIssuerConfiguration());
            var response = issuer.Issue(principal, request);
            var token = (SimpleWebToken)response.RequestedSecurityToken.SecurityToken;
            // output msg
            var output = new NameValueCollection();
            // The refresh token is encrypted by SecurityManager and lives refreshTokenLifetime
            // seconds; HandleRefreshToken decrypts and parses it.
            output["wrap_access_token"] = token.RawToken.UrlEncode();
            output["wrap_refresh_token"] = BuildRefreshToken(msg, principal, refreshTokenLifetime, true).UrlEncode();
            // Reports the token's validity window; for example, ValidFrom 10:00:00 and ValidTo
            // 11:00:00 give "3600".
            int expirationInSeconds = Convert.ToInt32((token.ValidTo - token.ValidFrom).TotalSeconds);
            output["wrap_access_token_expires_in"] = expirationInSeconds.ToString();
            return output;
        }


        private static ulong GenerateTimeStamp() {
            // Unix-epoch seconds, the same scale as the "expires" field BuildRefreshToken writes,
            // so the two compare directly; Convert.ToUInt64 rounds the fractional seconds.
            var secondsSinceEpoch = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToUInt64(secondsSinceEpoch.TotalSeconds);
        }


        protected virtual void HandleDelegationPassword(HttpContext context, SecurityTokenRequestMessage msg) {
            var issuer = GetIssuerName(context);
            // "uri:localhost" denotes the issuer itself. Its tokens are signed with the configured
            // DecryptionKey converted from hex, while other clients use the key already on the
            // message.
            if (msg.ClientId == "uri:localhost") {
                // The domain passed to ValidateUser and GetClaimsPrincipal is empty on both
                // branches.
                if (ValidateUser(msg.Username, msg.Password, "")) {
                    var principal = GetClaimsPrincipal(msg.Username, "WRAP", issuer, "");
                    msg.SymmetricKey = SecurityManager.HexToByte(Config.Get<SecurityConfig>().DecryptionKey);
                    ReturnAccessToken(context, principal, msg);
                } else
                    ReturnError(context, msg, "401");
            } else if (ValidateUser(msg.Username, msg.Password, "")) {
                var principal = GetClaimsPrincipal(msg.Username, "WRAP", issuer, "");
                ReturnAccessToken(context, principal, msg);
            } else
                ReturnError(context, msg, "401");
        }

        protected virtual void HandleAssertion(HttpContext context, SecurityTokenRequestMessage msg) {
            // Assertion and client-password profiles are rejected; a subclass can override these
            // methods to support them.
            ReturnError(context, msg, "wrap_profile_not_supported");
        }

        protected virtual void HandleClientPassword(HttpContext context, SecurityTokenRequestMessage msg) {
            ReturnError(context, msg, "wrap_profile_not_supported");
        }

        protected virtual void HandleRefreshToken(HttpContext context, SecurityTokenRequestMessage msg) {
            string decryptedData;
            NameValueCollection tokenRequest;
            ulong expires, now;
            try {
                // Decrypting, parsing or converting "expires" may throw; an expired token answers
                // "401".
                decryptedData = SecurityManager.DecryptData(msg.RefreshToken);
                tokenRequest = HttpUtility.ParseQueryString(decryptedData);
                expires = Convert.ToUInt64(tokenRequest["expires"]);
                now = GenerateTimeStamp();
                if (now > expires) {
                    ReturnError(context, msg, "401");
                    return;
                }
            } catch(Exception ex) {
                Exception newEx;
                // The "IgnoreAndLog" policy decides: if it asks for a rethrow, the original
                // exception or its replacement propagates; otherwise the client gets "401".
                if (Exceptions.HandleException(ex, "IgnoreAndLog", out newEx)) {
                    if (newEx == null)
                        throw;
                    throw newEx;
                }
                ReturnError(context, msg, "401");
                return;
            }
            // fill msg properties from the request key/value pair
            msg.ClientId = tokenRequest["client_id"];
            msg.Scope = tokenRequest["scope"];
            // get RP config
            RelyingPartyElement rpConfig;
            bool issuerRequest = msg.ClientId == "uri:localhost";
            // The client must be a configured relying party or the issuer itself; otherwise the
            // answer is invalid_client_id.
            if (Config.Get<SecurityConfig>().RelyingParties.TryGetValue(msg.ClientId, out rpConfig) || issuerRequest) {
                var issuerName = GetIssuerName(context);
                // The principal is rebuilt from the username and domain stored in the token; a
                // null result (e.g. an unknown user) answers "401".
                var principal = GetClaimsPrincipal(tokenRequest["username"], "WRAP", issuerName, tokenRequest["domain"]);
                if (principal == null) {
                    ReturnError(context, msg, "401");
                } else {
                    if (issuerRequest) {
                        msg.SymmetricKey = SecurityManager.HexToByte(Config.Get<SecurityConfig>().DecryptionKey);
                    } else {
                        // Non-issuer clients must pass ValidateSymmetricKey against their
                        // relying-party configuration before a token is issued.
                        if (!ValidateSymmetricKey(msg, rpConfig)) {
                            ReturnError(context, msg, "401");
                            return;
                        }
                    }
                    ReturnAccessToken(context, principal, msg);
                }
            } else
                ReturnError(context, msg, "invalid_client_id");
        }

        /// <summary>
        /// Checks run in order and the first match wins. For example, client id, username, password
        /// and a verification code give DelegationPassword. A client id and code without a secret
        /// or callback give DelegationRichApp.
        /// </summary>
        protected virtual Profile DetermineProfile(HttpContext context, SecurityTokenRequestMessage message) {
            if (!message.ClientId.IsNullOrEmpty() && !message.Username.IsNullOrEmpty() && !message.Password.IsNullOrEmpty()) {
                return Profile.DelegationPassword;
            }
            if (!message.ClientId.IsNullOrEmpty() && !message.ClientSicret.IsNullOrEmpty() 
                && !message.VerificationCode.IsNullOrEmpty() && message.Callback != null) {
                return Profile.DelegationWebApp;
            }
            if (!message.ClientId.IsNullOrEmpty() && !message.VerificationCode.IsNullOrEmpty()) {
                return Profile.DelegationRichApp;
            }
            if (!message.Assertion.IsNullOrEmpty()) {
                return Profile.Assertion;
            }
            if (!message.Username.IsNullOrEmpty() && !message.Password.IsNullOrEmpty()) {
                return Profile.ClientPassword;
            }
            if (!message.RefreshToken.IsNullOrEmpty()) {
                return Profile.RefreshToken;
            }
            throw new HttpException(400, "WRAP profile cannot be determined. Make sure the request complies to any of the profiles in http://tools.ietf.org/html/draft-hardt-oauth-01 specification.");
        }

        protected virtual IClaimsPrincipal ValidateVerificationCode(HttpContext context, SecurityTokenRequestMessage msg) {
            // A missing entry means the code expired from the cache or was already redeemed.
            var cacheItem = (ValidationCodeCacheItem)Cache[msg.VerificationCode];
            if (cacheItem == null) {
                ReturnError(context, msg, "expired_verification_code");
                return null;
            }
            // Removed before the other checks, so a code is single-use even when the client id
            // check below fails.
            Cache.Remove(msg.VerificationCode);
            var refreshToken = cacheItem.RefreshToken;
            // The code can only be redeemed by the client id that was on the GET request that
            // produced it.
            if (msg.ClientId != refreshToken["client_id"]) {
                ReturnError(context, msg, "invalid_verification_code");
                return null;
            }
            // This "expires" was written with verificationCodeLifetime, so it repeats the cache's
            // absolute expiration as an explicit time check.
            ulong expires = Convert.ToUInt64(refreshToken["expires"]);
            ulong now = GenerateTimeStamp();
            if (now > expires) {
                ReturnError(context, msg, "expired_verification_code");
                return null;
            }
            return cacheItem.Principal;
        }

        protected virtual string GetVerificaitonCode(SecurityTokenRequestMessage msg, IClaimsPrincipal principal, int expireInSeconds) {
            int retryCount = 0;
            var verificationCode = SecurityManager.GetRandomKey(32);
            // Regenerates on collision; once eleven consecutive candidates are already cached it
            // throws OverflowException.
            while (Cache.Contains(verificationCode)) {
                verificationCode = SecurityManager.GetRandomKey(32);
                if (++retryCount > 10)
                    throw new OverflowException("Verification codes cache overflow.");
            }
            // create refresh token
            var refreshToken = BuildRefreshToken(msg, principal, verificationCodeLifetime);
            // cache
            var cacheItem = new ValidationCodeCacheItem {
                Principal = principal,
                RefreshToken = refreshToken
            };
            // NotRemovable keeps scavenging from evicting pending codes; an entry leaves only
            // through the absolute expiration or redemption.
            Cache.Add(verificationCode, cacheItem, CacheItemPriority.NotRemovable, null, new AbsoluteTime(TimeSpan.FromSeconds(verificationCodeLifetime)));
            return verificationCode;
        }

        /// <summary>
        /// The encrypted string form is given to clients; the collection overload alone is what
        /// GetVerificaitonCode caches.
        /// </summary>
        protected virtual string BuildRefreshToken(SecurityTokenRequestMessage msg, IClaimsPrincipal principal, int expireInSeconds, bool encrypt) {
            var nv = BuildRefreshToken(msg, principal, expireInSeconds);
            if (encrypt)
                return SecurityManager.EncryptData(nv.ToQueryString(false, false));
            return nv.ToQueryString(false, false);
        }

        protected virtual NameValueCollection BuildRefreshToken(SecurityTokenRequestMessage msg, IClaimsPrincipal principal, int expireInSeconds) {
            // The token records the primary identity's name and, if present, its domain claim,
            // which HandleRefreshToken uses to rebuild the principal.
            var identity = ClaimsPrincipal.SelectPrimaryIdentity(principal.Identities);
            var output = new NameValueCollection();
            output["username"] = identity.Name;
            var domainClaim = identity.Claims.FirstOrDefault(c => c.ClaimType == "http://schemas.telerik.com/2012/03/identity/claims/domain");
            if (domainClaim != null)
                output["domain"] = domainClaim.Value;
            // Unix seconds plus the lifetime, formatted without decimals; for example, 1,000,000.4
            // + 300 gives "1000300".
            output["expires"] = ((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + expireInSeconds).ToString("0");
            output["client_id"] = msg.ClientId;
            // Scope falls back to the callback's absolute URI when the request has no wrap_scope.
            if (!msg.Scope.IsNullOrEmpty())
                output["scope"] = msg.Scope;
            else if (msg.Callback != null)
                output["scope"] = msg.Callback.AbsoluteUri;
            return output;
        }

        public override string GetCallbackUrl(RelyingPartyElement config, string callback = "", string state = "") {
            var sb = new StringBuilder();
            var urls = Config.Get<SecurityConfig>().ServiceNames;
            // Builds a relative URL to the WRAP service with the same parameter names
            // GetRequestMessage reads, each value URL-encoded.
            sb.Append(ClaimsManager.RelativeServiceRoot).Append(urls.Wrap09).Append("?wrap_client_id=").Append(config.ClientId.UrlEncode());
            if (!callback.IsNullOrEmpty())
                sb.Append("&wrap_callback=").Append(callback.UrlEncode());
            if (!state.IsNullOrEmpty())
                sb.Append("&wrap_client_state=").Append(state.UrlEncode());
            return sb.ToString();
        }

        protected virtual bool OnCallbackRedirect(HttpContext context, string verificationCode, Uri callback, string clientState) {
            if (CallbackRedirect != null) {
                var cancelRedirectArgs = new CallbackRedirectArgs {
                    VerificationCode = verificationCode,
                    Calback = callback,
                    ClientState = clientState,
                    Context = context
                };
                CallbackRedirect(this, cancelRedirectArgs);
                // Redirects unless a subscriber set CancelRedirect; with no subscribers it always
                // returns true.
                return !cancelRedirectArgs.CancelRedirect;
            }
            return true;
        }

        protected virtual IClaimsPrincipal OnTransformClaims(IClaimsPrincipal principal, string clientId) {
            if (TransformClaims != null) {
                var claimsArgs = new TransformClaimsArgs {
                    ClientId = clientId,
                    Pricipal = principal
                };
                TransformClaims(this, claimsArgs);
                // All subscribers share one args object, so the last principal assigned is the one
                // returned.
                return claimsArgs.Pricipal;
            }
            return principal;
        }

        protected enum Profile {
            ClientPassword,
            Assertion,
            DelegationPassword,
            DelegationWebApp,
            DelegationRichApp,
            RefreshToken
        }
    }
}
