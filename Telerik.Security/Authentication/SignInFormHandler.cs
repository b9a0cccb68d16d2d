/*
 * Serves a sign-in page. A GET renders the form. A POST checks username, password and domain, and
 * on success sets a forms-authentication cookie and either shows a login status or redirects to a
 * relative ReturnUrl. The handler reads the form directly, so GetRequestMessage returns null and
 * ValidateRequest accepts every request. Rendering goes through the static delegates when set,
 * otherwise through HTML templates embedded in the assembly and filled with Arrange.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Security;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Security.Configuration;

namespace Telerik.Security.Authentication {
    public class SignInFormHandler : IssuerHttpHandler {

        private readonly string signOutUrl;

        /// <summary>
        /// Static, so assigning either delegate replaces the default rendering for every instance.
        /// </summary>
        public static Action<HttpContext, string> RenderSignInForm { get; set; }
        public static Action<HttpContext, string> RenderLoginStatus { get; set; }

        public SignInFormHandler(string scheme, string url)
            : base(scheme, url) {
            // Computed once per instance and passed to the status template as the sign-out link.
            this.signOutUrl = ClaimsManager.RelativeServiceRoot + Config.Get<SecurityConfig>().ServiceNames.SignOut;
        }

        protected override void ProcessGetRequest(HttpContext context, SecurityTokenRequestMessage message) {
            this.RednderForm(context, "");
        }

        protected override void ProcessPostRequest(HttpContext context, SecurityTokenRequestMessage message) {
            var form = context.Request.Form;
            var username = form["username"];
            var domain = form["domain"];
            var isValid = ValidateUser(username, form["password"], domain);
            if (isValid) {
                // An HTML checkbox posts "on" when ticked; any other value gives a session cookie.
                var remember = string.Equals("on", form["remember_me"]);
                this.SetAuthCookie(domain, username, remember);
                var returnUrl = context.Request.QueryString["ReturnUrl"];
                if (returnUrl.IsNullOrEmpty()) {
                    RenderStatus(context, username);
                } else {
                    // Only redirect to a relative URL explicitly
                    if (!Uri.IsWellFormedUriString(returnUrl, UriKind.Relative))
                        throw new HttpException(400, "Invalid ReturnUrl parameter.");
                    var loginUri = new Uri(context.Request.Url, returnUrl);
                    context.Response.Redirect(loginUri.PathAndQuery);
                }
            }
            else
            {
                // Failure re-renders the form, with the message in the X-Authentication-Error
                // header and the page.
                RednderForm(context, "Wrong username or password.");
            }
        }

        protected override SecurityTokenRequestMessage GetRequestMessage(HttpContext context) {
            return null;
        }

        protected override bool ValidateRequest(HttpContext context, SecurityTokenRequestMessage msg) {
            return true;
        }

        protected virtual void SetAuthCookie(string domain, string username, bool createPersistentCookie) {
            if (username.IsNullOrEmpty())
                throw new ArgumentNullException("username");
            if (!domain.IsNullOrEmpty())
                username = domain + "\\" + username;
            FormsAuthentication.SetAuthCookie(username, createPersistentCookie);
        }


        protected virtual void RednderForm(HttpContext context, string errorMessage) {
            if (!String.IsNullOrEmpty(errorMessage))
                context.Response.AddHeader("X-Authentication-Error", errorMessage);
            if (RenderSignInForm != null) {
                RenderSignInForm(context, errorMessage);
            }
            else {
                var asm = typeof(SignInFormHandler).Assembly;
                string form = asm.GetManifestResourceString("Telerik.Security.Authentication.LoginForm.htm");
                // The default template is filled with the HTML-attribute-encoded raw request URL
                // and the error message.
                context.Response.Write(form.Arrange(HttpUtility.HtmlAttributeEncode(context.Request.RawUrl), errorMessage ?? ""));
            }
        }


        protected virtual void RenderStatus(HttpContext context, string username) {
            if (RenderLoginStatus != null) {
                RenderLoginStatus(context, username);
            }
            else {
                var asm = typeof(SignInFormHandler).Assembly;
                string status = asm.GetManifestResourceString("Telerik.Security.Authentication.LoginStatus.htm");
                context.Response.Write(status.Arrange(username, signOutUrl));
            }
        }
    }
}
