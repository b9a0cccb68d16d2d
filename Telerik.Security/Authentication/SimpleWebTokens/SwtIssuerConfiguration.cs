/*
 * Sets up a WIF security token service configuration by passing the result of
 * ClaimsManager.GetLocalService(null, null) to the base SecurityTokenServiceConfiguration
 * constructor. The class adds no members or behaviour of its own.
 */
using System.Web;
using Microsoft.IdentityModel.Configuration;

using Telerik.Platform.Core;
using Telerik.Configuration;
using Microsoft.IdentityModel.SecurityTokenService;
using System.Security.Cryptography;
using Telerik.Security.Configuration;

using Telerik.Platform.Core.Logging;

namespace Telerik.Security.Authentication.SimpleWebTokens
{
    public class SwtIssuerConfiguration : SecurityTokenServiceConfiguration
    {
        public SwtIssuerConfiguration() : base(ClaimsManager.GetLocalService(null, null))
        {
        }
    }
}
