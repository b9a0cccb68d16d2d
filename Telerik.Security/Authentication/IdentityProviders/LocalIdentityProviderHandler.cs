/*
 * Presents the site's own sign-in form as an identity provider entry. For a relying party and its
 * query parameters, it builds a login URL that points at the sign-in form and carries a ReturnUrl
 * made from the scheme handler's callback URL. The redirect-related base members throw
 * NotSupportedException, so GetIdentityProviderInfo is the only working path. The sign-in form URL
 * is worked out once per instance and then cached.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Security.Configuration;

namespace Telerik.Security.Authentication.IdentityProviders
{
    public class LocalIdentityProviderHandler : IdentityProviderHandler
    {
        private string signInFormUrl;
        private readonly object syncLock = new object();

        public LocalIdentityProviderHandler(string providerName, string url)
            : base(providerName, url)
        {
        }

        protected override void ProcessIdentityProviderResponse(HttpContext context)
        {
            throw new NotSupportedException();
        }

        public override string GetInitialUrl(HttpContext context, RelyingPartyElement relyingParty, string scheme, string callback, string state)
        {
            throw new NotSupportedException();
        }

        protected override string GetIssuerUrl(HttpContext context)
        {
            throw new NotSupportedException();
        }

        protected virtual string GetSignInFormUrl(IdentityProviderElement config)
        {
            // Double-checked locking means that the first caller reads configuration under the
            // lock and later callers get the cached value. The config passed on that first call
            // wins, and config arguments on later calls are ignored.
            if (signInFormUrl == null)
            {
                lock (syncLock)
                {
                    if (signInFormUrl == null)
                    {
                        signInFormUrl = config.Parameters["signInFormUrl"];
                        // Without a signInFormUrl parameter, the URL is the relative service root
                        // followed by the SignIn service name. For example, a root of "/services/"
                        // and the default "SignIn" give "/services/SignIn".
                        if (signInFormUrl.IsNullOrEmpty())
                        {
                            string signInFormName = Config.Get<SecurityConfig>().ServiceNames.SignIn;
                            signInFormUrl = ClaimsManager.RelativeServiceRoot + signInFormName;
                        }
                    }
                }
            }

            return signInFormUrl;
        }

        public override IdentityProviderInfo GetIdentityProviderInfo(HttpContext context, RelyingPartyElement relyingParty, NameValueCollection queryParams)
        {
            if (relyingParty == null)
                throw new ArgumentNullException("relyingParty");

            // The scheme comes from the query string and falls back to the relying party's
            // AuthScheme, which defaults to WRAPv0.9. If both are empty, a 500 is thrown because
            // the missing value is a configuration problem.
            string scheme = queryParams["scheme"];
            if (scheme.IsNullOrEmpty())
            {
                scheme = relyingParty.AuthScheme;
                if (scheme.IsNullOrEmpty())
                    throw new HttpException(500, "Default authentication scheme is not configured.");
            }

            // The issuer handler for the lowercased scheme builds the callback URL from
            // redirect_uri and state. That URL, URL-encoded, becomes the ReturnUrl query parameter
            // below.
            string callbackUrl = Sys.Resolve<IssuerHttpHandler>(scheme.ToLowerInvariant()).GetCallbackUrl(relyingParty, queryParams["redirect_uri"], queryParams["state"]);

            IdentityProviderElement config = GetConfig();

            var loginUrl = new StringBuilder();
            // A relative form URL is resolved against the scheme and host of the current request,
            // and an absolute form URL is used as it is.
            var signInFormUri = new Uri(context.Request.Url, GetSignInFormUrl(config));
            loginUrl.Append(signInFormUri.AbsoluteUri).Append("?ReturnUrl=").Append(callbackUrl.UrlEncode());

            // DisplayName falls back to Name when it is empty, and the logout and image URLs come
            // straight from the provider configuration.
            return new IdentityProviderInfo()
            {
                Name = config.Name,
                DisplayName = config.DisplayName.IsNullOrEmpty() ? config.Name : config.DisplayName,
                LoginUrl = loginUrl.ToString(),
                LogoutUrl = config.LogoutUrl,
                ImageUrl = config.ImageUrl
            };
        }
    }
}
