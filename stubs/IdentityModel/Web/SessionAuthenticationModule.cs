// Stand-in for WIF 3.5's Microsoft.IdentityModel.Web.SessionAuthenticationModule: only the members this project calls.
using System;
using System.Threading;
using System.Web;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.Web
{
    /// <summary>
    /// Keeps the authenticated principal in the "FedAuth" cookie, written and read by the service's
    /// SessionSecurityTokenHandler, and makes it the request's user on AuthenticateRequest.
    /// </summary>
    public class SessionAuthenticationModule : HttpModuleBase
    {
        private const string CookieName = "FedAuth";

        public bool IsSessionMode { get; set; }

        /// <summary>
        /// Makes the token's principal the current user and, when asked, writes the session cookie.
        /// </summary>
        public void AuthenticateSessionSecurityToken(SessionSecurityToken sessionToken, bool writeCookie)
        {
            if (sessionToken == null)
            {
                throw new ArgumentNullException("sessionToken");
            }

            var context = HttpContext.Current;
            SetPrincipal(context, sessionToken.ClaimsPrincipal);

            if (writeCookie)
            {
                var value = Convert.ToBase64String(GetHandler().WriteToken(sessionToken));
                var cookie = new HttpCookie(CookieName, value)
                {
                    HttpOnly = true,
                    Path = context.Request.ApplicationPath
                };
                context.Response.Cookies.Set(cookie);
            }
        }

        protected override void InitializeModule(HttpApplication context)
        {
            context.AuthenticateRequest += this.OnAuthenticateRequest;
        }

        protected virtual void OnAuthenticateRequest(object sender, EventArgs args)
        {
            var context = ((HttpApplication)sender).Context;
            var cookie = context.Request.Cookies[CookieName];
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
            {
                return;
            }

            SessionSecurityToken token;
            try
            {
                token = GetHandler().ReadToken(Convert.FromBase64String(cookie.Value));
            }
            catch (Exception)
            {
                // A cookie that cannot be read back (altered, or written under another key) counts as none.
                token = null;
            }

            if (token != null)
            {
                SetPrincipal(context, token.ClaimsPrincipal);
            }
        }

        private static SessionSecurityTokenHandler GetHandler()
        {
            return (SessionSecurityTokenHandler)FederatedAuthentication.ServiceConfiguration.SecurityTokenHandlers[typeof(SessionSecurityToken)];
        }

        private static void SetPrincipal(HttpContext context, IClaimsPrincipal principal)
        {
            context.User = principal;
            Thread.CurrentPrincipal = principal;
        }
    }
}
