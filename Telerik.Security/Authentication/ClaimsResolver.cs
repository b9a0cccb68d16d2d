#region

using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Security;
using Microsoft.IdentityModel.Claims;
using Telerik.Platform.Core;

#endregion

namespace Telerik.Security.Authentication
{
    /// <summary>
    /// Provides methods for transforming and authenticating authenticated principals.
    /// </summary>
    public class ClaimsResolver
    {
        /// <summary>
        /// Format pattern for the ArgumentException raised when the external claims lack the name
        /// identifier or the name claim; {0} receives the claim type URI.
        /// </summary>
        private const string MissingClaim = "The claim \"{0}\" is required.";
        

        #region Authentication

        /// <summary>
        /// Sends a 401 response (Unauthorized) that includes WWW-Authenticate challenges
        /// based on the resolver's current settings.
        /// </summary>
        public virtual void SendUnauthorizedResponse(HttpContext context, bool includeBasicAuth)
        {
            var response = context.Response;

            // Clearing first discards any buffered output so the 401 carries only the challenge
            // headers, and End then stops the request so nothing after this call in the caller
            // runs.
            response.Clear();
            response.StatusCode = 401;
            this.SetAuthenticationHeaders(context, includeBasicAuth);
            response.End();
        }

        /// <summary>
        /// Sets authentication challenges based on the resolver's current settings.
        /// </summary>
        public virtual void SetAuthenticationHeaders(HttpContext context, bool includeBasicAuth)
        {
            string header;
            var response = context.Response;

            // The Basic challenge is added only when asked for, and an empty header value is never
            // written.
            if (includeBasicAuth)
            {
                header = this.GetBasicAuthHeader(context);

                if (!header.IsNullOrEmpty())
                {
                    response.AppendHeader("WWW-Authenticate", header);
                }
            }

            // The WRAP challenge is always attempted; AppendHeader adds a second WWW-Authenticate
            // header rather than replacing a Basic one added above.
            header = this.GetWrapHeader(context);

            if (!header.IsNullOrEmpty())
            {
                response.AppendHeader("WWW-Authenticate", header);
            }
        }

        protected virtual string GetBasicAuthHeader(HttpContext context)
        {
            return "Basic realm=\"{0}\"".Arrange(ClaimsManager.GetRealm(context));
        }

        protected virtual string GetOAuthHeader(HttpContext context)
        {
            return "OAuth realm=\"{0}\", issuer=\"{1}\"".Arrange(ClaimsManager.GetRealm(context), ClaimsManager.GetIssuer(context));
        }

        protected virtual string GetWrapHeader(HttpContext context)
        {
            var issuer = ClaimsManager.GetIssuer(context);

            if (issuer.IsNullOrEmpty())
            {
                return "WRAP";
            }
            else
            {
                return "WRAP client_id=\"{0}\", issuer=\"{1}\"".Arrange(ClaimsManager.GetRealm(context), issuer);
            }
        }

        /// <summary>
        /// Builds an identity of four claims stamped with the given issuer: user name, email (an
        /// empty string when the user has none), the provider user key as a string, and the
        /// provider name as domain.
        /// </summary>
        public virtual IClaimsIdentity GetClaimsIdentity(MembershipUser user, string authenticationType, string issuer)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            var claims = new[] {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.UserName, "http://www.w3.org/2001/XMLSchema#string", issuer), 
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", user.Email ?? "", "http://www.w3.org/2001/XMLSchema#string", issuer), 
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier", Convert.ToString(user.ProviderUserKey), "http://www.w3.org/2001/XMLSchema#string", issuer),
                new Claim("http://schemas.telerik.com/2012/03/identity/claims/domain", user.ProviderName, "http://www.w3.org/2001/XMLSchema#string", issuer)
            };

            var identity = new ClaimsIdentity(claims, authenticationType);

            // Role claims are added only when the role manager is enabled and the authentication
            // type is not Forms; each role of the user name becomes one role claim.
            if (Roles.Enabled && authenticationType != "Forms")
            {
                var roles = Roles.GetRolesForUser(user.UserName);

                for (var i = 0; i < roles.Length; i++)
                {
                    var role = roles[i];

                    identity.Claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", role, "http://www.w3.org/2001/XMLSchema#string", issuer));
                }
            }

            return identity;
        }
        
        /// <summary>
        /// Username and password must both be non-empty or ArgumentNullException is thrown; an
        /// unknown domain yields false instead of an exception.
        /// </summary>
        public virtual bool ValidateUser(string username, string password, string domain = "")
        {
            if (username.IsNullOrEmpty())
            {
                throw new ArgumentNullException("username");
            }

            if (password.IsNullOrEmpty())
            {
                throw new ArgumentNullException("password");
            }

            // With no explicit domain, a name such as "corp\ann" is split at the first backslash
            // into domain "corp" and username "ann"; an explicit domain leaves the name untouched,
            // backslash included.
            if (domain.IsNullOrEmpty())
            {
                var index = username.IndexOf(@"\");

                if (index != -1)
                {
                    domain = username.Substring(0, index);
                    username = username.Substring(index + 1);
                }
            }

            MembershipProvider provider;

            // A non-empty domain selects the membership provider registered under that name;
            // otherwise the default provider is used.
            if (!domain.IsNullOrEmpty())
            {
                provider = Membership.Providers[domain];
            }
            else
            {
                provider = Membership.Provider;
            }

            return provider != null && provider.ValidateUser(username, password);
        }

        /// <summary>
        /// Looks the user up without a password, splitting the name and choosing the provider as
        /// ValidateUser does. A principal is returned only for an approved, unlocked user, and null
        /// otherwise. GetUser is called with userIsOnline true, which updates the user's last
        /// activity.
        /// </summary>
        public virtual IClaimsPrincipal GetClaimsPrincipal(string username, string authenticationType, string issuer, string domain = "")
        {
            if (username.IsNullOrEmpty())
            {
                throw new ArgumentNullException("username");
            }

            if (authenticationType.IsNullOrEmpty())
            {
                throw new ArgumentNullException("authenticationType");
            }

            if (issuer.IsNullOrEmpty())
            {
                throw new ArgumentNullException("issuer");
            }

            if (domain.IsNullOrEmpty())
            {
                var index = username.IndexOf(@"\");

                if (index != -1)
                {
                    domain = username.Substring(0, index);
                    username = username.Substring(index + 1);
                }
            }

            MembershipProvider provider;

            if (!domain.IsNullOrEmpty())
            {
                provider = Membership.Providers[domain];
            }
            else
            {
                provider = Membership.Provider;
            }

            var user = provider == null ? null : provider.GetUser(username, true);
            
            if (user != null && user.IsApproved && !user.IsLockedOut)
            {
                return new ClaimsPrincipal(this.GetClaimsIdentity(user, authenticationType, issuer));
            }

            return null;
        }

        /// <summary>
        /// Maps claims from an external identity provider onto a local membership account. The name
        /// identifier and name claims are required, and the domain claim picks the provider.
        /// </summary>
        public virtual IClaimsPrincipal GetClaimsPrincipal(string identityProvider, NameValueCollection claims)
        {
            if (claims == null)
            {
                throw new ArgumentNullException("claims");
            }

            string claimValue;
            var nameIdentifier = claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier"];

            if (nameIdentifier.IsNullOrEmpty())
            {
                throw new ArgumentException(MissingClaim.Arrange("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier"), "claims");
            }

            claimValue = claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"];
            if (claimValue.IsNullOrEmpty())
            {
                throw new ArgumentException(MissingClaim.Arrange("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"), "claims");
            }

            // Sets the domain. Default is null so the default provider is used.
            string domain;
            MembershipProvider provider;

            domain = claims["http://schemas.telerik.com/2012/03/identity/claims/domain"];
            if (!domain.IsNullOrEmpty())
            {
                provider = Membership.Providers[domain];
            }
            else
            {
                provider = Membership.Provider;
            }

            var email = claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"];

            // The identity provider's user has the account made at its first sign-in, whose key comes from the provider and the name identifier.
            var userKey = new Guid(new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(identityProvider + "\\" + nameIdentifier)).Take(16).ToArray());
            // The Guid is made from the first 16 of the 32 SHA-256 bytes, so the same provider and
            // name identifier always lead to the same account; GetUser with false leaves last
            // activity unchanged.
            var user = provider.GetUser(userKey, false);
            
            if (user == null)
            {
                MembershipCreateStatus createStatus;
                
                // A new account uses the name claim as username, has no password, question or
                // answer, is approved, and takes the derived key; any status other than Success
                // throws with that status name.
                user = provider.CreateUser(claimValue, null, email, null, null, true, userKey, out createStatus);

                if (createStatus != MembershipCreateStatus.Success)
                {
                    throw new InvalidOperationException("Could not create user. Reason: {0}".Arrange(createStatus.ToString()));
                }
            }

            // The provider is written only when UpdateUser changed email or comment, so an
            // unchanged sign-in causes no store update.
            if (this.UpdateUser(user, claims))
            {
                provider.UpdateUser(user);
            }

            // The identity provider name becomes the authentication type and, prefixed with
            // "urn:", the issuer; provider "idp" gives issuer "urn:idp".
            return new ClaimsPrincipal(this.GetClaimsIdentity(user, identityProvider, "urn:" + identityProvider));
        }

        /// <summary>
        /// Returns the principal unchanged after the null check; a derived class can transform or
        /// reject it here.
        /// </summary>
        public virtual IClaimsPrincipal ValidatePrincipal(IClaimsPrincipal principal)
        {
            if (principal == null)
            {
                throw new ArgumentNullException("principal");
            }

            return principal;
        }

        /// <summary>
        /// Copies the email and userdata claims onto the user when they differ, returning true if
        /// either changed. A missing claim reads as null, so it clears a stored value.
        /// </summary>
        private bool UpdateUser(MembershipUser user, NameValueCollection claims)
        {
            var updated = false;
            
            // Email
            if (user.Email != claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"])
            {
                updated = true;
                user.Email = claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"];
            }

            if (user.Comment != claims["http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata"])
            {
                updated = true;
                user.Comment = claims["http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata"];
            }

            return updated;
        }

        #endregion
    }
}
