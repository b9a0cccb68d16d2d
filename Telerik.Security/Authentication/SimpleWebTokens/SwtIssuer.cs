/*
 * A WIF SecurityTokenService that issues tokens for the principal's own identity unchanged. The
 * audience is the request's AppliesTo, the reply address is ReplyTo, and the signature uses the
 * symmetric key carried in the request's BinaryExchange, with no encryption. OAuthWrapHandler
 * fills those request fields before calling Issue.
 */
using System;
using System.IdentityModel.Tokens;
using System.Security.Principal;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.SecurityTokenService;

namespace Telerik.Security.Authentication.SimpleWebTokens {
    public class SwtIssuer : SecurityTokenService {
        public SwtIssuer(SecurityTokenServiceConfiguration config)
            : base(config) {
        }

        protected override IClaimsIdentity GetOutputClaimsIdentity(IClaimsPrincipal principal,
                                                                   RequestSecurityToken request, Scope scope) {
            if (null == principal)
                throw new ArgumentNullException("principal");
            // The cast requires the principal's identity to implement IClaimsIdentity.
            return (IClaimsIdentity) principal.Identity;
        }

        protected override Scope GetScope(IClaimsPrincipal principal, RequestSecurityToken request) {
            return new Scope {
                AppliesToAddress = request.AppliesTo.Uri.OriginalString,
                ReplyToAddress = request.ReplyTo,
                TokenEncryptionRequired = false,
                SymmetricKeyEncryptionRequired = false,
                SigningCredentials = new SymmetricSigningCredentials(request.BinaryExchange.BinaryData)
            };
        }
    }
}
