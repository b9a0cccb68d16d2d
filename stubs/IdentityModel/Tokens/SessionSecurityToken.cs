// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SessionSecurityToken: only the members this project calls.
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using Microsoft.IdentityModel.Claims;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// An authenticated principal kept across requests (in the session cookie).
    /// </summary>
    public class SessionSecurityToken : SecurityToken
    {
        private readonly string id = "_" + Guid.NewGuid().ToString("N");
        private readonly DateTime validFrom;
        private readonly DateTime validTo;

        public SessionSecurityToken(IClaimsPrincipal claimsPrincipal, string context)
            : this(claimsPrincipal, context, DateTime.UtcNow, DateTime.UtcNow + SessionSecurityTokenHandler.DefaultTokenLifetime)
        {
        }

        public SessionSecurityToken(IClaimsPrincipal claimsPrincipal, string context, DateTime validFrom, DateTime validTo)
        {
            if (claimsPrincipal == null)
            {
                throw new ArgumentNullException("claimsPrincipal");
            }

            this.ClaimsPrincipal = claimsPrincipal;
            this.Context = context;
            this.validFrom = validFrom;
            this.validTo = validTo;
        }

        public IClaimsPrincipal ClaimsPrincipal { get; private set; }

        public string Context { get; private set; }

        public bool IsSessionMode { get; set; }

        public override string Id
        {
            get { return this.id; }
        }

        public override ReadOnlyCollection<SecurityKey> SecurityKeys
        {
            // Always empty in this stub, whereas WIF's session token holds a symmetric key it
            // creates for the session.
            get { return new ReadOnlyCollection<SecurityKey>(new SecurityKey[0]); }
        }

        public override DateTime ValidFrom
        {
            get { return this.validFrom; }
        }

        public override DateTime ValidTo
        {
            get { return this.validTo; }
        }
    }
}
