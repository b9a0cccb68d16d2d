/*
 * Holds one provider's name, display name, login, logout and image URLs, as filled in by
 * IdentityProviderHandler.GetIdentityProviderInfo.
 */
namespace Telerik.Security.Authentication.IdentityProviders
{
    public class IdentityProviderInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string LoginUrl { get; set; }
        public string LogoutUrl { get; set; }
        public string ImageUrl { get; set; }
    }
}
