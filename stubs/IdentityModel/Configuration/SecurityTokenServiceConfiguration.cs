// Stand-in for WIF 3.5's Microsoft.IdentityModel.Configuration.SecurityTokenServiceConfiguration: only the members this project calls.
namespace Microsoft.IdentityModel.Configuration
{
    /// <summary>
    /// The service configuration of a security token service, with the name it issues tokens under.
    /// </summary>
    public class SecurityTokenServiceConfiguration : ServiceConfiguration
    {
        public SecurityTokenServiceConfiguration(string issuerName)
        {
            this.TokenIssuerName = issuerName;
        }

        public string TokenIssuerName { get; private set; }
    }
}
