using System;
using System.Web;

namespace Telerik.Security.Authentication.SimpleWebTokens
{
    /// <summary>
    /// Reads simple web tokens out of requests.
    /// </summary>
    public static class SwtParser
    {
        /// <summary>
        /// The name of a simple web token's signature pair.
        /// </summary>
        public const string EncryptionLabel = "HMACSHA256";

        private const string WrapAccessTokenPrefix = "WRAP access_token=";

        /// <summary>
        /// Gives the raw token of an <c>Authorization: WRAP access_token="..."</c> header (URL-decoded),
        /// or null when the header is not of that form.
        /// </summary>
        public static string ExtractAndDecodeAccessToken(string authorizationHeader)
        {
            if (string.IsNullOrEmpty(authorizationHeader))
            {
                return null;
            }

            var header = authorizationHeader.Trim();
            if (!header.StartsWith(WrapAccessTokenPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var value = header.Substring(WrapAccessTokenPrefix.Length).Trim();
            if (value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"')
            {
                return null;
            }

            return HttpUtility.UrlDecode(value.Substring(1, value.Length - 2));
        }
    }
}
