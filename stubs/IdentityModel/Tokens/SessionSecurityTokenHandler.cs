// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SessionSecurityTokenHandler: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Web;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// Turns session tokens into bytes for the session cookie and back. The bytes are the token's
    /// context, its validity (from its start for the handler's token lifetime) and each identity's
    /// authentication type and claims, written with a BinaryWriter and then run through the cookie
    /// transforms (encoded in order, decoded in reverse).
    /// </summary>
    public class SessionSecurityTokenHandler : SecurityTokenHandler
    {
        internal static readonly TimeSpan DefaultTokenLifetime = TimeSpan.FromHours(10);

        private readonly ReadOnlyCollection<CookieTransform> transforms;
        private readonly TimeSpan tokenLifetime;

        /// <summary>
        /// The default transforms here only deflate, so cookie bytes are compressed but not
        /// protected; WIF's default handler adds a DPAPI ProtectedDataCookieTransform after the
        /// deflate step.
        /// </summary>
        public SessionSecurityTokenHandler()
            : this(new List<CookieTransform> { new DeflateCookieTransform() }.AsReadOnly(), new MruSecurityTokenCache(), DefaultTokenLifetime)
        {
        }

        /// <summary>
        /// The cache is not used: session tokens always travel whole in the cookie.
        /// </summary>
        public SessionSecurityTokenHandler(ReadOnlyCollection<CookieTransform> transforms, SecurityTokenCache tokenCache, TimeSpan tokenLifetime)
        {
            if (transforms == null)
            {
                throw new ArgumentNullException("transforms");
            }

            this.transforms = transforms;
            this.tokenLifetime = tokenLifetime;
        }

        /// <summary>
        /// ValidateToken and the XmlReader ReadToken are not overridden, so they throw
        /// NotSupportedException here; WIF's handler validates session tokens and returns their
        /// identities.
        /// </summary>
        public override Type TokenType
        {
            get { return typeof(SessionSecurityToken); }
        }

        public override string[] GetTokenTypeIdentifiers()
        {
            return new[] { "http://docs.oasis-open.org/ws-sx/ws-secureconversation/200512/sct" };
        }

        public virtual byte[] WriteToken(SessionSecurityToken sessionToken)
        {
            if (sessionToken == null)
            {
                throw new ArgumentNullException("sessionToken");
            }

            byte[] data;
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    writer.Write(sessionToken.Context ?? string.Empty);
                    writer.Write(sessionToken.ValidFrom.ToUniversalTime().Ticks);
                    writer.Write((sessionToken.ValidFrom.ToUniversalTime() + this.tokenLifetime).Ticks);

                    var identities = sessionToken.ClaimsPrincipal.Identities;
                    writer.Write(identities.Count);
                    foreach (var identity in identities)
                    {
                        writer.Write(identity.AuthenticationType ?? string.Empty);
                        writer.Write(identity.Claims.Count);
                        foreach (var claim in identity.Claims)
                        {
                            writer.Write(claim.ClaimType);
                            writer.Write(claim.Value);
                            writer.Write(claim.ValueType);
                            writer.Write(claim.Issuer);
                        }
                    }
                }

                data = stream.ToArray();
            }

            foreach (var transform in this.transforms)
            {
                data = transform.Encode(data);
            }

            return data;
        }

        /// <summary>
        /// Reads a token written by WriteToken; gives null when it has expired.
        /// </summary>
        public virtual SessionSecurityToken ReadToken(byte[] token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            var data = token;
            foreach (var transform in this.transforms.Reverse())
            {
                data = transform.Decode(data);
            }

            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                var context = reader.ReadString();
                var validFrom = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                var validTo = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                // An expired token gives null while reading here; in WIF reading gives the token
                // back, and its expiry is checked when it is validated, which then throws.
                if (validTo < DateTime.UtcNow)
                {
                    return null;
                }

                var identities = new ClaimsIdentityCollection();
                var identityCount = reader.ReadInt32();
                for (var i = 0; i < identityCount; i++)
                {
                    var authenticationType = reader.ReadString();
                    var claims = new List<Claim>();
                    var claimCount = reader.ReadInt32();
                    for (var j = 0; j < claimCount; j++)
                    {
                        claims.Add(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString()));
                    }

                    identities.Add(new ClaimsIdentity(claims, authenticationType));
                }

                return new SessionSecurityToken(new ClaimsPrincipal(identities), context, validFrom, validTo);
            }
        }
    }
}
