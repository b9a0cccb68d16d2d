// Stand-in for WIF 3.5's Microsoft.IdentityModel.SecurityTokenService.Scope: only the members this project calls.
using System.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.SecurityTokenService
{
    /// <summary>
    /// Whom a token is issued for and how it is signed.
    /// </summary>
    public class Scope
    {
        public string AppliesToAddress { get; set; }

        public string ReplyToAddress { get; set; }

        public bool TokenEncryptionRequired { get; set; }

        public bool SymmetricKeyEncryptionRequired { get; set; }

        public SigningCredentials SigningCredentials { get; set; }
    }
}
