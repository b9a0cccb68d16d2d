// Stand-in for the host's Windows authentication, which ASP.NET on Mono lacks: a request that
// carries Basic credentials of a user of the membership store is authenticated as that user, and
// a 401 response without a challenge of its own asks for them.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Security;

namespace Stubs.WindowsAuthentication
{
    public class BasicAuthenticationModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => Challenge(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void Authenticate(HttpContext context)
        {
            string header = context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return;

            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
            if (credentials.Length == 2 && Membership.ValidateUser(credentials[0], credentials[1]))
                context.User = new GenericPrincipal(new GenericIdentity(credentials[0], "Windows"), new string[0]);
        }

        private static void Challenge(HttpContext context)
        {
            if (context.Response.StatusCode == 401 && context.Response.Headers["WWW-Authenticate"] == null)
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"" + context.Request.Url.Host + "\"");
        }
    }
}
