/*
 * Serves as the base HTTP handler for one named identity provider reached at a configured URL.
 * ProcessRequest sends a bare request back to the application root, starts a sign-in when the
 * request targets the handler's own Url with a client_id, and hands every other request to the
 * subclass's ProcessIdentityProviderResponse. Starting a sign-in looks up the relying party, picks
 * a scheme and redirects to the URL the subclass builds in GetInitialUrl. On success,
 * SetAuthCookie parks the principal in a shared cache under a new key carried by an encrypted
 * forms ticket; on failure, SendErrorMessage redirects the error to the subclass's issuer URL.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;

using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.SecurityTokenService;

using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Security.Configuration;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Protocols.WSFederation;
using System.Collections.Specialized;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;


namespace Telerik.Security.Authentication.IdentityProviders
{
    public abstract class IdentityProviderHandler : IHttpHandler
    {
        /// <summary>
        /// SetAuthCookie writes a cookie under this name holding the provider name, separate from
        /// the login cookie.
        /// </summary>
        public const string IdentityProviderCookieName = "iden_prov";
        /// <summary>
        /// Seconds a signed-in principal stays in the cache; the constructor sets 300, and
        /// subclasses may change it.
        /// </summary>
        protected int cacheLifetime;
        /// <summary>
        /// Marked volatile so that the double-checked lock in Cache reads a fully assigned
        /// reference on other threads.
        /// </summary>
        private volatile ICacheManager cache = null;
        /// <summary>
        /// Seconds the provider-name cookie lasts; 15778000 / 86400 is about 182.6 days.
        /// </summary>
        private readonly int providerCookieLifetime;

        /// <summary>
        /// Rejects a missing or empty providerName or url, so Url is always set when ProcessRequest
        /// compares paths against it.
        /// </summary>
        public IdentityProviderHandler(string providerName, string url)
        {
            if (providerName.IsNullOrEmpty()) throw new ArgumentNullException("providerName");
            if (url.IsNullOrEmpty()) throw new ArgumentNullException("url");
                        
            this.Url = url;
            this.ProviderName = providerName;
            this.cacheLifetime = 300; //5 min
            this.providerCookieLifetime = 15778000;	// 6 months
        }

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance for many requests, so Url, ProviderName
        /// and the cache reference are shared across concurrent requests.
        /// </summary>
        public virtual bool IsReusable
        {
            get { return true; }
        }

        public virtual string Url { get; set; }
        public virtual string ProviderName { get; set; }
        /// <summary>
        /// Builds the cache lazily, once per instance: ClaimsManager.ConfigureValidationCodesCache
        /// runs first, and then the SecurityConst.ValidationCodesCacheName manager is fetched under syncLock.
        /// </summary>
        protected ICacheManager Cache
        {
            get
            {
                if (cache == null)
                {
                    lock (this.syncLock)
                    {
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

        /// <summary>
        /// A null user gets the "blocked_user_account" error redirect and no cookies.
        /// </summary>
        protected virtual void SetAuthCookie(HttpContext context, IClaimsPrincipal user, bool createPersistentCookie)
        {
            if (user == null)
            {
                this.SendErrorMessage(context, "blocked_user_account", null);
            }
            else
            {
                IClaimsIdentity claimsIdentity = ClaimsPrincipal.SelectPrimaryIdentity(user.Identities);

                Claim domainNameClaim = claimsIdentity.Claims.FirstOrDefault(c => c.ClaimType == "http://schemas.telerik.com/2012/03/identity/claims/domain");
                string displayName = domainNameClaim != null ? (domainNameClaim.Value + "\\" + claimsIdentity.Name) : claimsIdentity.Name;

                // The cookie carries only this random key; the principal itself expires from the
                // cache after cacheLifetime seconds (300 by default), and NotRemovable keeps
                // scavenging from dropping it sooner.
                var cacheKey = Guid.NewGuid().ToString();
                Cache.Add(cacheKey, user, CacheItemPriority.NotRemovable, null, new AbsoluteTime(TimeSpan.FromSeconds(cacheLifetime)));

                // The cache key goes into the ticket's user data, and the expiry adds the
                // configured forms timeout to the current time.
                var ticket = new FormsAuthenticationTicket(1,
                   displayName,
                   DateTime.UtcNow,
                   DateTime.UtcNow.Add(FormsAuthentication.Timeout), //goes sec out of sync with the principal
                   createPersistentCookie,
                   cacheKey,
                   FormsAuthentication.FormsCookiePath
                   );

                // Path, domain and SSL settings are copied from the forms configuration, so the
                // cookie matches what forms authentication reads.
                var cookie = new HttpCookie(FormsAuthentication.FormsCookieName)
                {
                    HttpOnly = true,
                    Path = FormsAuthentication.FormsCookiePath,
                    Domain = FormsAuthentication.CookieDomain,
                    Secure = FormsAuthentication.RequireSSL
                };
                cookie.Value = FormsAuthentication.Encrypt(ticket);
                // Only a persistent ticket sets Expires; otherwise the browser keeps the cookie
                // for the session only.
                if (ticket.IsPersistent) cookie.Expires = ticket.Expiration;

                context.Response.Cookies.Set(cookie);

                cookie = new HttpCookie(IdentityProviderCookieName, this.ProviderName);
                cookie.Expires = DateTime.UtcNow.AddSeconds(providerCookieLifetime);
                context.Response.Cookies.Set(cookie);
            }
        }

        protected abstract void ProcessIdentityProviderResponse(HttpContext context);
        protected abstract string GetIssuerUrl(HttpContext context);

        /// <summary>
        /// Finds this provider's settings by ProviderName in the security configuration.
        /// </summary>
        protected virtual IdentityProviderElement GetConfig()
        {
            return Config.Get<SecurityConfig>().IdentityProviders[ProviderName];
        }

        public virtual void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            // An empty query string goes to HandleDefaultRequest; if that returns false, routing
            // continues below.
            if (request.QueryString.Count == 0)
            {
                if (HandleDefaultRequest(context)) return;
            }

            // Both conditions are needed: for example, a request to Url itself with "?client_id=x"
            // starts a sign-in, while any other path or query goes to
            // ProcessIdentityProviderResponse.
            if (Url.Equals(request.Url.AbsolutePath, StringComparison.OrdinalIgnoreCase) && !request.QueryString["client_id"].IsNullOrEmpty())
            {
                InitiateAuthenticationFlow(context);
            }
            else
            {
                ProcessIdentityProviderResponse(context);
            }
        }

        /// <summary>
        /// Redirects to the application root with endResponse true and returns true so that
        /// ProcessRequest stops.
        /// </summary>
        protected virtual bool HandleDefaultRequest(HttpContext context)
        {
            context.Response.Redirect(context.Request.ApplicationPath, true);
            return true;
        }

        /// <summary>
        /// The client_id must name a configured relying party; a missing or unknown value ends in a
        /// 400 error.
        /// </summary>
        protected virtual void InitiateAuthenticationFlow(HttpContext context)
        {
            NameValueCollection queryString = context.Request.QueryString;

            string realm = queryString["client_id"];

            if (!realm.IsNullOrEmpty())
            {
                RelyingPartyElement element;
                if (Config.Get<SecurityConfig>().RelyingParties.TryGetValue(realm, out element))
                {
                    string schemeName = queryString["scheme"];
                    // The scheme comes from the query, or else from the relying party's
                    // AuthScheme, and having neither is a 500 error.
                    if (schemeName.IsNullOrEmpty())
                    {
                        schemeName = element.AuthScheme;
                        if (schemeName.IsNullOrEmpty())
                            throw new HttpException(500, "Default authentication scheme is not configured.");
                    }

                    // Passes redirect_uri and state through unchanged, so the subclass can return
                    // them to the caller.
                    string url = this.GetInitialUrl(context, element, schemeName, queryString["redirect_uri"], queryString["state"]);

                    context.Response.Redirect(url);
                    return;
                }
            }
            throw new HttpException(400, "Invalid parameter \"client_id\".");
        }

        public abstract string GetInitialUrl(HttpContext context, RelyingPartyElement relyingParty, string scheme, string callback, string state);
        
        /// <summary>
        /// Needs a non-empty errorReason; when GetIssuerUrl gives no URL, an
        /// AuthenticationException with status 400 is thrown instead of a redirect.
        /// </summary>
        protected virtual void SendErrorMessage(HttpContext context, string errorReason, string errorDescription = null)
        {
            if (errorReason.IsNullOrEmpty()) throw new ArgumentNullException("errorReason");

            string url = GetIssuerUrl(context);
            if (url.IsNullOrEmpty())
            {
                throw new AuthenticationException(400, errorReason, errorDescription);
            }

            NameValueCollection query;
            int queryIndex = url.IndexOf("?");
            if (queryIndex != -1)
            {
                query = HttpUtility.ParseQueryString(url.Substring(queryIndex + 1));
                url = url.Substring(0, queryIndex);
            }
            else
            {
                query = new NameValueCollection();
            }

            query["error_reason"] = errorReason;
            if (!errorDescription.IsNullOrEmpty())
                query["error_description"] = errorDescription;
            
            context.Response.Redirect(url + query.ToQueryString(true, true), true);
        }

        /// <summary>
        /// Guards the one-time cache setup in Cache; field initializers run before the constructor,
        /// so it is set before Cache can be read.
        /// </summary>
        private readonly object syncLock = new object();
        public virtual IdentityProviderInfo GetIdentityProviderInfo(HttpContext context, RelyingPartyElement relyingParty, NameValueCollection queryParams)
        {
            var providerConfig = GetConfig();
            var providerUrl = new Uri(HttpContext.Current.Request.Url, this.Url).AbsoluteUri;
            return new IdentityProviderInfo
            {
                Name = providerConfig.Name,
                DisplayName = providerConfig.DisplayName.IsNullOrEmpty() ? providerConfig.Name : providerConfig.DisplayName,
                LoginUrl = providerUrl + queryParams.ToQueryString(true, true),
                LogoutUrl = providerUrl + "/SignOut",
                ImageUrl = providerConfig.ImageUrl
            };
        }
    }
}
