/*
 * Prepares request data for OAuth sign-in: drops a trailing ampersand from an address, copies a
 * query collection without its unnamed entries, and parses name=value pairs from a request's
 * Set-Cookie header. Each method returns a new object or the input unchanged and leaves its
 * argument as it was.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Web;

namespace Telerik.Security.Authentication.IdentityProviders
{
    public static class OAuthUtility
    {
        public static Uri CleanUri(Uri uri)
        {
            string uriString = uri.OriginalString;
            // Only one ampersand is removed, so "a?x=1&&" becomes "a?x=1&".
            if (uriString.EndsWith("&"))
            {
                return new Uri(uriString.Substring(0, uriString.Length - 1));
            }

            return uri;
        }

        public static NameValueCollection GetCleanedNameValueCollection(NameValueCollection requestQueryString)
        {
            NameValueCollection cleanedNameValueCollection = new NameValueCollection(requestQueryString);
            if (cleanedNameValueCollection.Count > 0)
            {
                // A bare entry such as "flag" in "?flag&x=1" sits under a null key and is dropped
                // here.
                cleanedNameValueCollection.Remove(null);
            }

            return cleanedNameValueCollection;
        }

        public static NameValueCollection CollectCookies(HttpRequest request)
        {
            return CollectCookiesFromHeaderString(request.Headers["Set-Cookie"]);
        }

        public static NameValueCollection CollectCookiesFromHeaderString(string cookieHeader)
        {
            NameValueCollection nameValueCollection = new NameValueCollection();
            if (!string.IsNullOrEmpty(cookieHeader))
            {
                // Flags such as HttpOnly hold no '=' and are skipped, while attributes like Path=/
                // are kept as pairs.
                foreach (string cookie in cookieHeader.Split(new [] { ';' }))
                {
                    string trimmed = cookie.Trim();
                    // The greedy groups split at the last '=', so "a=b=c" gives name "a=b" and
                    // value "c".
                    Regex keyValueFinder = new Regex("^(\\S*)=(\\S*)$");
                    if (keyValueFinder.IsMatch(trimmed))
                    {
                        Match keyValueGroup = keyValueFinder.Match(trimmed);
                        if (keyValueGroup.Groups.Count > 2)
                        {
                            string cookieKey = keyValueGroup.Groups[1].Value;
                            // "x%2By+z" decodes to "x+y z" and then becomes "x+y+z".
                            string cookieValue = HttpUtility.UrlDecode(keyValueGroup.Groups[2].Value).Replace(' ', '+');
                            // Add keeps every value when a name repeats.
                            nameValueCollection.Add(cookieKey, cookieValue);
                        }
                    }
                }
            }

            return nameValueCollection;
        }
    }
}
