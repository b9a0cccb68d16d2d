// Stand-in for WIF 3.5's Microsoft.IdentityModel.Claims.Claim: only the members this project calls.
using System;

namespace Microsoft.IdentityModel.Claims
{
    /// <summary>
    /// A statement about a subject: a claim type, a value, the value's type and who issued it.
    /// </summary>
    [Serializable]
    public class Claim
    {
        private const string DefaultIssuer = "LOCAL AUTHORITY";

        private const string StringValueType = "http://www.w3.org/2001/XMLSchema#string";

        public Claim(string claimType, string value)
            : this(claimType, value, StringValueType, DefaultIssuer)
        {
        }

        public Claim(string claimType, string value, string valueType, string issuer)
        {
            if (string.IsNullOrEmpty(claimType))
            {
                throw new ArgumentNullException("claimType");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            this.ClaimType = claimType;
            this.Value = value;
            this.ValueType = string.IsNullOrEmpty(valueType) ? StringValueType : valueType;
            this.Issuer = string.IsNullOrEmpty(issuer) ? DefaultIssuer : issuer;
        }

        public string ClaimType { get; private set; }

        public string Value { get; private set; }

        public string ValueType { get; private set; }

        public string Issuer { get; private set; }
    }
}
