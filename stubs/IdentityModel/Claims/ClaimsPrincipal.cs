// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.ClaimsPrincipal: only the members this project calls.
using System;
using System.Linq;
using System.Web;

namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// A principal over a collection of claims identities; its Identity is the primary one.
    /// </summary>
    [Serializable]
    public class ClaimsPrincipal : IClaimsPrincipal
    {
        private readonly ClaimsIdentityCollection identities;

        public ClaimsPrincipal(ClaimsIdentityCollection identities)
        {
            if (identities == null)
            {
                throw new ArgumentNullException("identities");
            }

            this.identities = identities;
        }

        public ClaimsPrincipal(IClaimsIdentity identity)
            : this(new ClaimsIdentityCollection(new[] { identity }))
        {
        }

        public ClaimsIdentityCollection Identities
        {
            get { return this.identities; }
        }

        public System.Security.Principal.IIdentity Identity
        {
            get { return SelectPrimaryIdentity(this.identities); }
        }

        public bool IsInRole(string role)
        {
            return this.identities.Any(i => i.Claims.Any(c => c.ClaimType == ClaimTypes.Role && c.Value == role));
        }

        /// <summary>
        /// Gives the identity that stands for the principal: the first one.
        /// </summary>
        public static IClaimsIdentity SelectPrimaryIdentity(ClaimsIdentityCollection identities)
        {
            if (identities == null)
            {
                throw new ArgumentNullException("identities");
            }

            return identities.FirstOrDefault();
        }

        /// <summary>
        /// Gives the request's user as a claims principal: the user itself when it already is
        /// one, otherwise a principal whose identity has the user's name as its name claim and the
        /// same authentication type. Client certificates are not looked at.
        /// </summary>
        public static IClaimsPrincipal CreateFromHttpContext(HttpContext httpContext, bool clientCertificateAuthenticationEnabled)
        {
            if (httpContext == null)
            {
                throw new ArgumentNullException("httpContext");
            }

            var claimsPrincipal = httpContext.User as IClaimsPrincipal;
            if (claimsPrincipal != null)
            {
                return claimsPrincipal;
            }

            var identity = httpContext.User == null ? null : httpContext.User.Identity;
            if (identity == null || !identity.IsAuthenticated)
            {
                return new ClaimsPrincipal(new ClaimsIdentity(null, null));
            }

            var claims = new[] { new Claim(ClaimTypes.Name, identity.Name ?? string.Empty) };
            return new ClaimsPrincipal(new ClaimsIdentity(claims, identity.AuthenticationType));
        }
    }
}
