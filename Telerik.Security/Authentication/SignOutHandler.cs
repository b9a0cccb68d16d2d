/*
 * Signs a user out on an issuer endpoint. A GET reaches SignOut, which queues already-expired
 * replacements for the forms authentication cookie and the identity-provider cookie. It then
 * either redirects to a ReturnUrl that IsLocalUrl accepts or ends the request with no body. POST
 * is refused with status 400, and the message and validation hooks return fixed values, so the
 * handler needs no token input.
 */
namespace Telerik.Security.Authentication
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IdentityModel;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Tokens;
    using System.ServiceModel;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Security;
    using Telerik.Platform.Core;
    using Telerik.Security;
    using Telerik.Security.Authentication.IdentityProviders;

    public class SignOutHandler : IssuerHttpHandler
    {
        public SignOutHandler(string scheme, string url)
            : base(scheme, url)
        {
        }

        /// <summary>
        /// Signs out the current user by destroying the session and sets an empty cookie.
        /// </summary>
        /// <param name="context">
        /// The HttpContext for the current request.
        /// </param>
        public static void SignOut(HttpContext context)
        {
            var noCookieValue = string.Empty;

            // the browser doesn't support empty string values in cookies -> overwrite it with a predefined value
            if (context.Request.Browser["supportsEmptyStringInCookieValue"] == "false")
            {
                noCookieValue = "NoCookie";
            }

            // overwrite auth cookie
            var cookie = new HttpCookie(FormsAuthentication.FormsCookieName, noCookieValue)
                {
                    HttpOnly = true,
                    Path = FormsAuthentication.FormsCookiePath,
                    Expires = new DateTime(1999, 10, 12),
                    Secure = FormsAuthentication.RequireSSL
                };

            // Name, path and domain must match the issued forms cookie, or the browser keeps the
            // old cookie as a separate one. The past expiry is what makes the browser delete it,
            // and Secure follows RequireSSL like the original.
            if (FormsAuthentication.CookieDomain != null)
            {
                cookie.Domain = FormsAuthentication.CookieDomain;
            }

            // Removing first drops any forms cookie already queued in this response, so only the
            // expired copy is sent.
            context.Response.Cookies.Remove(FormsAuthentication.FormsCookieName);
            context.Response.Cookies.Add(cookie);

            // overwrite issuer cookie
            cookie = new HttpCookie(IdentityProviderHandler.IdentityProviderCookieName, noCookieValue)
            {
                Expires = new DateTime(1999, 10, 12)
            };

            // The identity-provider cookie gets only a name and a past expiry, so it uses the
            // default path and domain. It is replaced the same way as the forms cookie.
            context.Response.Cookies.Remove(IdentityProviderHandler.IdentityProviderCookieName);
            context.Response.Cookies.Add(cookie);

            // The redirect happens only when IsLocalUrl accepts ReturnUrl. Otherwise
            // CompleteRequest skips the rest of the pipeline, and the response carries just the
            // expiring cookies.
            var returnUrl = context.Request.QueryString["ReturnUrl"];
            if (returnUrl.IsNullOrEmpty() || !IsLocalUrl(context.Request, returnUrl))
                context.ApplicationInstance.CompleteRequest();
            else
                context.Response.Redirect(returnUrl);
        }

        private static bool IsLocalUrl(HttpRequest request, string url)
        {
            // Any control character, such as a tab or newline, rejects the URL, because browsers
            // may strip it and read the rest differently.
            foreach (var c in url)
            {
                if (char.IsControl(c))
                    return false;
            }

            var trimmed = url.Trim();
            // Browsers treat "//host", "/\host" and "\host" as links to another host, so these are
            // rejected after trimming.
            if (trimmed.StartsWith("//", StringComparison.Ordinal) ||
                trimmed.StartsWith("/\\", StringComparison.Ordinal) ||
                trimmed.StartsWith("\\", StringComparison.Ordinal))
                return false;

            Uri absolute;
            // A non-absolute string may contain a colon only after a '/', '?' or '#'. For example,
            // "a/b:c" passes because '/' comes before the colon, and text with no colon at all
            // also passes. A path from the root is local too (Mono reads it as an absolute file URI).
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out absolute) || trimmed.StartsWith("/", StringComparison.Ordinal))
                return trimmed.IndexOf(':') < 0 || trimmed.IndexOfAny(new[] { '/', '?', '#' }) < trimmed.IndexOf(':') && trimmed.IndexOfAny(new[] { '/', '?', '#' }) >= 0;

            return (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps) &&
                   string.Equals(absolute.Host, request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Processes an HTTP GET request.
        /// </summary>
        /// <param name="context">
        /// The HttpContext for the current request.
        /// </param>
        /// <param name="message">
        /// The parsed token request message.
        /// </param>
        protected override void ProcessGetRequest(HttpContext context, SecurityTokenRequestMessage message)
        {
            SignOut(context);
        }

        /// <summary>
        /// Processes an HTTP POST request.
        /// </summary>
        /// <param name="context">
        /// The HttpContext for the current request.
        /// </param>
        /// <param name="message">
        /// The parsed token request message.
        /// </param>
        protected override void ProcessPostRequest(HttpContext context, SecurityTokenRequestMessage message)
        {
            throw new HttpException(400, "Unsupported HTTP method. Supported methods are: (GET and OPTIONS).");
        }

        /// <summary>
        /// Gets a message representing the request's incoming security token.
        /// </summary>
        /// <param name="context">
        /// The current HttpContext instance.
        /// </param>
        /// <returns>
        /// Always null; sign-out requests carry no message.
        /// </returns>
        protected override SecurityTokenRequestMessage GetRequestMessage(HttpContext context)
        {
            return null;
        }

        /// <summary>
        /// Validates the request. Any additional validation required by
        /// different handlers can be added into this method.
        /// </summary>
        /// <param name="context">
        /// The current HttpContext.
        /// </param>
        /// <param name="msg">
        /// The parsed token request message.
        /// </param>
        /// <returns>
        /// True if the request is still valid; otherwise false.
        /// </returns>
        protected override bool ValidateRequest(HttpContext context, SecurityTokenRequestMessage msg)
        {
            return true;
        }
    }
}
