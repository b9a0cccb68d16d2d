/*
 * An issuer endpoint that answers every GET with an unauthorized response built by ClaimsManager
 * and rejects POST with a 400 error. It builds no request message and accepts every request, so
 * the base ProcessRequest goes straight to method dispatch.
 */
namespace Telerik.Security.Authentication
{
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Web;
    using System.Web.Security;
    using Microsoft.IdentityModel.Tokens;

    /// <summary>
    /// Provides the functionality for sending authentication information to the 
    /// clients that need it.
    /// </summary>
    public class IssuerAuthInfoHandler : IssuerHttpHandler
    {
        public IssuerAuthInfoHandler(string scheme, string url)
            : base(scheme, url)
        {
        }

        protected override void ProcessGetRequest(HttpContext context, SecurityTokenRequestMessage message)
        {
            ClaimsManager.SendUnauthorizedResponse(context, true);
        }

        protected override void ProcessPostRequest(HttpContext context, SecurityTokenRequestMessage message)
        {
            // The message lists GET and OPTIONS because the base dispatcher answers OPTIONS
            // itself, before this method could be reached.
            throw new HttpException((int)HttpStatusCode.BadRequest, "Unsupported HTTP method. Supported methods are: (GET and OPTIONS).");
        }

        /// <summary>
        /// A null message is workable only because the ValidateRequest override below never reads
        /// it; the base ValidateRequest reads msg.ClientId.
        /// </summary>
        protected override SecurityTokenRequestMessage GetRequestMessage(HttpContext context)
        {
            return null;
        }

        protected override bool ValidateRequest(HttpContext context, SecurityTokenRequestMessage msg)
        {
            return true;
        }
    }
}
