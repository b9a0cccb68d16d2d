// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.FederatedServiceCredentials: only the members this project calls.
using System;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// A service configuration's token handlers (under the empty name) and claims authentication
    /// manager.
    /// </summary>
    public class FederatedServiceCredentials
    {
        public FederatedServiceCredentials(ServiceConfiguration serviceConfiguration)
        {
            if (serviceConfiguration == null)
            {
                throw new ArgumentNullException("serviceConfiguration");
            }

            this.SecurityTokenHandlerCollectionManager = new SecurityTokenHandlerCollectionManager();
            this.SecurityTokenHandlerCollectionManager[string.Empty] = serviceConfiguration.SecurityTokenHandlers;
            this.ClaimsAuthenticationManager = serviceConfiguration.ClaimsAuthenticationManager;
        }

        public SecurityTokenHandlerCollectionManager SecurityTokenHandlerCollectionManager { get; private set; }

        public ClaimsAuthenticationManager ClaimsAuthenticationManager { get; private set; }
    }
}
