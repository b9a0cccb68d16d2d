using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace Telerik.Platform.Core.Web
{
    /// <summary>OAuth 1.0 encoding and signature base string (RFC 5849, 3.4.1 and 3.6).</summary>
    public static class UriUtility
    {
        /// <summary>Keeps A-Z a-z 0-9 - . _ ~ and writes every other UTF-8 byte as %XX.</summary>
        public static string UrlEncode(string value)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
                    result.Append(c);
                else
                    result.Append('%').Append(b.ToString("X2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// The signature base string: METHOD &amp; base URI &amp; the given parameters and the URL's
        /// query parameters, encoded, sorted by name then value.
        /// </summary>
        public static string FormatParameters(string httpMethod, Uri url, List<KeyValuePair<string, string>> parameters)
        {
            var baseUri = url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant()
                + (url.IsDefaultPort ? "" : ":" + url.Port) + url.AbsolutePath;

            var all = new List<KeyValuePair<string, string>>(parameters);
            foreach (var pair in url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                all.Add(i < 0
                    ? new KeyValuePair<string, string>(HttpUtility.UrlDecode(pair), "")
                    : new KeyValuePair<string, string>(HttpUtility.UrlDecode(pair.Substring(0, i)), HttpUtility.UrlDecode(pair.Substring(i + 1))));
            }

            var normalized = string.Join("&", all
                .Select(p => new { Name = UrlEncode(p.Key), Value = UrlEncode(p.Value ?? "") })
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Name + "=" + p.Value));

            return httpMethod.ToUpperInvariant() + "&" + UrlEncode(baseUri) + "&" + UrlEncode(normalized);
        }
    }
}
