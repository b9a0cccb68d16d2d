// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SecurityTokenHandlerConfiguration: only the members this project calls.
namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// What the token handlers of a service share: who the trusted issuers are and their keys.
    /// </summary>
    public class SecurityTokenHandlerConfiguration
    {
        public IssuerNameRegistry IssuerNameRegistry { get; set; }

        public IssuerTokenResolver IssuerTokenResolver { get; set; }
    }
}
