// Stand-in for WIF 3.5's Microsoft.IdentityModel.SecurityTokenService.SecurityTokenService: only the members this project calls.
using System;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.SecurityTokenService
{
    /// <summary>
    /// Issues tokens: the subclass gives the scope and the output identity, and the token handler
    /// configured for the requested token type creates the token.
    /// </summary>
    public abstract class SecurityTokenService
    {
        private static readonly TimeSpan DefaultTokenLifetime = TimeSpan.FromHours(1);

        protected SecurityTokenService(SecurityTokenServiceConfiguration securityTokenServiceConfiguration)
        {
            if (securityTokenServiceConfiguration == null)
            {
                throw new ArgumentNullException("securityTokenServiceConfiguration");
            }

            this.SecurityTokenServiceConfiguration = securityTokenServiceConfiguration;
        }

        public SecurityTokenServiceConfiguration SecurityTokenServiceConfiguration { get; private set; }

        public virtual RequestSecurityTokenResponse Issue(IClaimsPrincipal principal, RequestSecurityToken request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            var scope = this.GetScope(principal, request);
            var subject = this.GetOutputClaimsIdentity(principal, request, scope);

            var handler = this.SecurityTokenServiceConfiguration.SecurityTokenHandlers[request.TokenType];
            if (handler == null)
            {
                throw new InvalidOperationException("No security token handler is configured for token type \"" + request.TokenType + "\".");
            }

            // The lifetime here is always one hour from now, and the scope's encryption flags are
            // ignored. WIF takes the lifetime from the request, within the configured default and
            // maximum, and encrypts the token when the scope requires it.
            var now = DateTime.UtcNow;
            var descriptor = new SecurityTokenDescriptor
            {
                Subject = subject,
                TokenIssuerName = this.SecurityTokenServiceConfiguration.TokenIssuerName,
                AppliesToAddress = scope.AppliesToAddress,
                SigningCredentials = scope.SigningCredentials,
                Lifetime = new Lifetime(now, now + DefaultTokenLifetime)
            };

            return new RequestSecurityTokenResponse
            {
                RequestedSecurityToken = new RequestedSecurityToken(handler.CreateToken(descriptor))
            };
        }

        protected abstract Scope GetScope(IClaimsPrincipal principal, RequestSecurityToken request);

        protected abstract IClaimsIdentity GetOutputClaimsIdentity(IClaimsPrincipal principal, RequestSecurityToken request, Scope scope);
    }
}
