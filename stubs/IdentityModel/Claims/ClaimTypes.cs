// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.ClaimTypes: only the claim types this project uses.
namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// Holds only six claim type URIs, unlike the library class, which defines many more.
    /// </summary>
    public static class ClaimTypes
    {
        public const string Name = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        public const string Email = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
        public const string PPID = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier";
        public const string GivenName = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname";
        public const string Surname = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname";
        public const string Role = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
    }
}
