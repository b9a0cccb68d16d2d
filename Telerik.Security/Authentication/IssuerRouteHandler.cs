/*
 * Resolves an IssuerHttpHandler from the container by the lower-cased Service route value. When
 * that exact name isn't registered, it retries with the file extension removed.
 */
namespace Telerik.Security.Authentication
{
    using System.IO;
    using System.Web;
    using System.Web.Routing;
    using Telerik.Platform.Core;

    public class IssuerRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            RouteValueDictionary routeValues = requestContext.RouteData.Values;

            // The route must supply a Service value for ToLowerInvariant to run on.
            string service = ((string)routeValues["Service"]).ToLowerInvariant();
            if (Sys.IsTypeRegistered<IssuerHttpHandler>(service))
                return Sys.Resolve<IssuerHttpHandler>(service);
            // Example: "Token.ashx" becomes "token.ashx", and when that name isn't registered,
            // "token" is resolved instead.
            service = Path.GetFileNameWithoutExtension(service);
            return Sys.Resolve<IssuerHttpHandler>(service);
        }
    }
}
