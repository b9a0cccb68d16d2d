using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Web;
using Microsoft.IdentityModel.Claims;

namespace Telerik.Security.Authentication.SimpleWebTokens
{
    /// <summary>
    /// A simple web token (OAuth WRAP SWT): form-encoded claim pairs followed by Issuer, Audience,
    /// ExpiresOn (seconds since 1970-01-01 UTC) and last the HMACSHA256 signature of everything
    /// before it.
    /// </summary>
    public class SimpleWebToken : SecurityToken
    {
        internal const string IssuerLabel = "Issuer";
        internal const string AudienceLabel = "Audience";
        internal const string ExpiresOnLabel = "ExpiresOn";

        private const string SignaturePrefix = "&" + SwtParser.EncryptionLabel + "=";

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string id = "_" + Guid.NewGuid().ToString("N");
        private readonly List<Claim> claims = new List<Claim>();
        private readonly DateTime validFrom;
        private readonly DateTime validTo;

        /// <summary>
        /// Parses a raw token. Its issue time is not part of the format, so ValidFrom is
        /// DateTime.MinValue; a token without ExpiresOn has expired.
        /// </summary>
        public SimpleWebToken(string rawToken)
            : this(rawToken, DateTime.MinValue)
        {
        }

        /// <summary>
        /// Parses a raw token that was issued at the given time.
        /// </summary>
        public SimpleWebToken(string rawToken, DateTime validFrom)
        {
            if (rawToken == null)
            {
                throw new ArgumentNullException("rawToken");
            }

            this.RawToken = rawToken;
            this.validFrom = validFrom;
            this.validTo = DateTime.MinValue;

            // The signature is the last pair: all that follows "&HMACSHA256=" is its value, and
            // only the pairs before it are read.
            var unsignedToken = this.UnsignedToken;
            if (unsignedToken.Length < rawToken.Length)
            {
                this.Signature = HttpUtility.UrlDecode(rawToken.Substring(unsignedToken.Length + SignaturePrefix.Length));
            }

            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var pair in unsignedToken.Split('&'))
            {
                var index = pair.IndexOf('=');
                if (index <= 0)
                {
                    continue;
                }

                var name = HttpUtility.UrlDecode(pair.Substring(0, index));
                var value = HttpUtility.UrlDecode(pair.Substring(index + 1));
                pairs.Add(new KeyValuePair<string, string>(name, value));
                switch (name)
                {
                    case IssuerLabel:
                        this.Issuer = value;
                        break;
                    case AudienceLabel:
                        this.Audience = value;
                        break;
                    case ExpiresOnLabel:
                        long seconds;
                        if (long.TryParse(value, out seconds))
                        {
                            this.validTo = FromEpochSeconds(seconds);
                        }

                        break;
                }
            }

            foreach (var pair in pairs)
            {
                if (pair.Key != IssuerLabel && pair.Key != AudienceLabel && pair.Key != ExpiresOnLabel && pair.Key != SwtParser.EncryptionLabel)
                {
                    this.claims.Add(new Claim(pair.Key, pair.Value, null, this.Issuer));
                }
            }
        }

        public string RawToken { get; private set; }

        public string Issuer { get; private set; }

        public string Audience { get; private set; }

        /// <summary>
        /// The base64 HMAC-SHA256 signature, or null when the token has none.
        /// </summary>
        internal string Signature { get; private set; }

        public IList<Claim> Claims
        {
            get { return this.claims; }
        }

        public override string Id
        {
            get { return this.id; }
        }

        public override ReadOnlyCollection<SecurityKey> SecurityKeys
        {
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

        /// <summary>
        /// The part of the raw token the signature covers: everything before "&amp;HMACSHA256=".
        /// </summary>
        internal string UnsignedToken
        {
            get
            {
                var index = this.RawToken.IndexOf(SignaturePrefix, StringComparison.Ordinal);
                return index == -1 ? this.RawToken : this.RawToken.Substring(0, index);
            }
        }

        internal static long ToEpochSeconds(DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
        }

        internal static DateTime FromEpochSeconds(long seconds)
        {
            return Epoch.AddSeconds(seconds);
        }
    }
}
