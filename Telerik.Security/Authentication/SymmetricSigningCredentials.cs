/*
 * Signing credentials built from a raw symmetric key that sign with HMAC-SHA256 and digest with
 * SHA-256.
 */
using System.IdentityModel.Tokens;
using System.ServiceModel.Security;
using Microsoft.IdentityModel.Tokens;

namespace Telerik.Security.Authentication
{
    public class SymmetricSigningCredentials : SigningCredentials
    {
        public SymmetricSigningCredentials(byte[] key)
            : base(new InMemorySymmetricSecurityKey(key),
            SecurityAlgorithms.HmacSha256Signature,
            SecurityAlgorithms.Sha256Digest)
        {

        }
    }
}
