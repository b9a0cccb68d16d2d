namespace Telerik.Security.Authentication
{
    using System.Diagnostics.CodeAnalysis;
    using System.Web;

    /// <summary>
    /// Provides the functionality for OAuth2.0 service.
    /// </summary>
    public abstract class OAuth20Handler : IssuerHttpHandler
    {
        public OAuth20Handler(string scheme, string url)
            : base(scheme, url)
        {
        }
    }
}
