/*
 * Acts as the Windows login provider. It relies on the host's Windows authentication:
 * unauthenticated requests get status 401, and a request with a known user starts the same
 * client_id-based sign-in as the base handler. The redirect target comes from the
 * IssuerHttpHandler registered under the lower-cased scheme name.
 */
using System;
using System.Web;
using Telerik.Platform.Core;
using Telerik.Security.Configuration;
using Microsoft.IdentityModel.Claims;

namespace Telerik.Security.Authentication.IdentityProviders
{
    public class WindowsAuthenticationHandler : IdentityProviderHandler
    {
        public WindowsAuthenticationHandler(string providerName, string url) : base(providerName, url) { }

        public override void ProcessRequest(HttpContext context)
        {
            if (!context.Request.IsAuthenticated)
            {
                // No redirect or cookie is written here, and the response carries only the 401
                // status.
                context.Response.StatusCode = 401;
            }
            else
            {
                IClaimsPrincipal principal = context.User as IClaimsPrincipal;
                // When context.User is not already a claims principal, one is built from the HTTP
                // context.
                if (principal == null) principal = ClaimsPrincipal.CreateFromHttpContext(context, true);

                principal = ClaimsManager.ValidatePrincipal(principal);

                this.InitiateAuthenticationFlow(context);
            }
        }

        protected override void ProcessIdentityProviderResponse(HttpContext context)
        {
            throw new NotSupportedException();
        }

        protected override string GetIssuerUrl(HttpContext context)
        {
            throw new NotSupportedException();
        }

        public override string GetInitialUrl(HttpContext context, RelyingPartyElement relyingParty, string scheme, string callback, string state)
        {
            if (relyingParty == null) throw new ArgumentNullException("relyingParty");
            if (scheme.IsNullOrEmpty()) throw new ArgumentNullException("scheme");

            // The scheme is lower-cased before lookup, so "SWT" and "swt" resolve the same
            // registered handler.
            return Sys.Resolve<IssuerHttpHandler>(scheme.ToLowerInvariant()).GetCallbackUrl(relyingParty, callback, state);
        }
    }
}
