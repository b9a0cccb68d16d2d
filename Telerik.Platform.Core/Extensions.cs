/*
 * String and NameValueCollection helpers that wrap framework calls for formatting, URL and Base64
 * encoding, query strings and embedded resources.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;

namespace Telerik.Platform.Core
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>string.Format with this string as the format.</summary>
        public static string Arrange(this string format, params object[] args)
        {
            // Throws FormatException when the format names more arguments than are given.
            return string.Format(format, args);
        }

        public static string UrlEncode(this string value)
        {
            // HttpUtility encodes a space as "+", not "%20".
            return HttpUtility.UrlEncode(value);
        }

        public static string UrlDecode(this string value)
        {
            return HttpUtility.UrlDecode(value);
        }

        /// <summary>Base64 of the string's UTF-8 bytes.</summary>
        public static string Base64Encode(this string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>The first length characters, or the whole string when shorter.</summary>
        public static string Left(this string value, int length)
        {
            // "abcdef".Left(3) gives "abc" and "ab".Left(3) gives "ab"; a negative length always
            // throws from Substring.
            return value.Length > length ? value.Substring(0, length) : value;
        }

        /// <summary>"key=value&amp;key=value", after "?" if asked; "" when empty.</summary>
        public static string ToQueryString(this NameValueCollection values, bool prefixWithQuestionMark, bool encodeValues)
        {
            return values.ToQueryString(prefixWithQuestionMark ? "?" : "", encodeValues);
        }

        /// <summary>"key=value&amp;key=value" after the prefix; "" when empty.</summary>
        public static string ToQueryString(this NameValueCollection values, string prefix, bool encodeValues)
        {
            // An empty collection gives "" without the prefix, so no bare "?" is produced.
            if (values.Count == 0)
                return "";
            // Keys are never encoded; a key with several values writes them comma-joined, e.g.
            // a=1,2 before encoding.
            return prefix + string.Join("&", values.AllKeys.Select(key =>
                key + "=" + (encodeValues ? HttpUtility.UrlEncode(values[key]) : values[key])));
        }

        /// <summary>The embedded resource as UTF-8 text.</summary>
        public static string GetManifestResourceString(this Assembly assembly, string name)
        {
            // An unknown resource name gives a null stream, which makes the StreamReader
            // constructor throw.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
