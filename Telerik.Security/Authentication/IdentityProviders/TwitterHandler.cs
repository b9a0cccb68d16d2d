/*
 * Declares an abstract identity-provider handler that only passes its provider name and URL on to
 * the IdentityProviderHandler base.
 */
namespace Telerik.Security.Authentication.IdentityProviders
{
    using System.Web;
    using Telerik.Platform.Core;
    using Telerik.Security.Configuration;

    public abstract class TwitterHandler : IdentityProviderHandler
    {
        public TwitterHandler(string providerName, string url)
            : base(providerName, url)
        {
        }
    }
}
