/*
 * Maps a route's ProviderName value to a handler: a lower-cased name starting with "list" resolves
 * IdentityProvidersHttpHandler, and any other name resolves the IdentityProviderHandler registered
 * under that lower-cased name.
 */
using System;
using System.Web;
using System.Web.Routing;
using Telerik.Platform.Core;

namespace Telerik.Security.Authentication.IdentityProviders
{
    public class IdentityProviderRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            var values = requestContext.RouteData.Values;
            var providerName = ((string)values["ProviderName"]).ToLowerInvariant();
            //hack identity provider json requests
            if (providerName.StartsWith("list")) return Sys.Resolve<IdentityProvidersHttpHandler>();
            return Sys.Resolve<IdentityProviderHandler>(providerName);
        }
    }
}
