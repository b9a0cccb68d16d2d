// A stand-in for the external sign-in services (Google, Live and Yahoo, and the token service
// that SitefinityIdentityProviderHandler signs in with), for local runs and tests. Each call is answered with what the
// identity provider handlers read, computed from the request; users, codes and tokens live in memory.
// Usage: SignInServer.exe <HttpListener prefix> <path of the token service site's SecurityConfig.config>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace SignInServer
{
    public static class Program
    {
        private class User { public string Id, Name, Email; }

        /// <summary>A code, request token or access token: who it was issued to and for which user.</summary>
        private class Grant { public string Client, Redirect, Secret, Verifier; public User User; }

        private static List<string[]> clients;   // { clientId, clientSecret } of each identity provider
        private static readonly Dictionary<string, Grant> grants = new Dictionary<string, Grant>();
        private static string basePath;

        public static void Main(string[] args)
        {
            clients = XDocument.Load(args[1]).Root.Element("identityProviders").Elements("add")
                .Select(e => new[] { (string)e.Attribute("clientId"), (string)e.Attribute("clientSecret") }).ToList();
            basePath = args[0].Substring(args[0].IndexOf('/', args[0].IndexOf("//") + 2));
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    try
                    {
                        Handle(context.Request, context.Response);
                    }
                    catch (Exception ex)
                    {
                        Send(context.Response, 500, "text/plain", ex.Message);
                    }
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    context.Response.Abort();
                }
            }
        }

        private static void Handle(HttpListenerRequest req, HttpListenerResponse res)
        {
            var raw = req.RawUrl.Split(new[] { '?' }, 2);
            var path = "/" + raw[0].Substring(basePath.Length);
            var parameters = HttpUtility.ParseQueryString(raw.Length > 1 ? raw[1] : "");
            if (req.HttpMethod == "POST")
                using (var reader = new StreamReader(req.InputStream))
                    parameters = HttpUtility.ParseQueryString(reader.ReadToEnd());
            var service = path.Split('/')[1];
            var self = req.Url.GetLeftPart(UriPartial.Authority) + basePath;
            Grant grant;
            switch (path)
            {
                case "/google/auth":
                case "/live/auth":
                    // Any name and e-mail typed into the form signs in without a password, and no
                    // scope is checked, while Google authenticates the user and its authorization
                    // endpoint requires a scope.
                    if (!clients.Any(c => c[0] == parameters["client_id"]) || parameters["response_type"] != "code" || parameters["redirect_uri"] == null)
                    {
                        Send(res, 400, "text/plain", "Unknown client_id, or response_type is not code, or no redirect_uri.");
                    }
                    else if (!Form(req, res, raw[0], parameters))
                    {
                        var state = "&state=" + HttpUtility.UrlEncode(parameters["state"]);
                        if (parameters["deny"] != null)
                            res.Redirect(Append(parameters["redirect_uri"], "error=access_denied&error_description=" + HttpUtility.UrlEncode("The user denied access.") + state));
                        else
                            res.Redirect(Append(parameters["redirect_uri"], "code=" + Issue(service + ":code", new Grant { Client = parameters["client_id"], Redirect = parameters["redirect_uri"], User = NewUser(parameters) }) + state));
                    }
                    break;
                case "/google/token":
                case "/live/token":
                    if (!clients.Any(c => c[0] == parameters["client_id"] && c[1] == parameters["client_secret"]))
                        Json(res, 400, new { error = "invalid_client", error_description = "Unknown client_id or wrong client_secret." });
                    else if (parameters["grant_type"] != "authorization_code")
                        Json(res, 400, new { error = "unsupported_grant_type", error_description = "Only authorization_code is supported." });
                    else if ((grant = Take(service + ":code:" + parameters["code"])) == null || grant.Client != parameters["client_id"] || grant.Redirect != parameters["redirect_uri"])
                        Json(res, 400, new { error = "invalid_grant", error_description = "The code is unknown, used, or was issued to another client or redirect_uri." });
                    else
                        Json(res, 200, new { access_token = Issue(service + ":token", new Grant { Client = grant.Client, User = grant.User }), token_type = "Bearer", expires_in = 3600 });
                    break;
                case "/google/userinfo":
                case "/live/me":
                    // The token is read only from the query or form, while Google's userinfo
                    // endpoint also takes it from an Authorization: Bearer header.
                    if (!grants.TryGetValue(service + ":token:" + parameters["access_token"], out grant))
                        Json(res, 401, new { error = "invalid_token" });
                    else if (service == "google")
                        Json(res, 200, new { id = grant.User.Id, name = grant.User.Name, email = grant.User.Email, given_name = Given(grant.User), family_name = Family(grant.User) });
                    else
                        Json(res, 200, new { id = grant.User.Id, name = grant.User.Name, emails = new { account = grant.User.Email }, first_name = Given(grant.User), last_name = Family(grant.User) });
                    break;
                case "/yahoo/request_token":
                    var client = clients.FirstOrDefault(c => c[0] == parameters["oauth_consumer_key"]);
                    // Only the PLAINTEXT signature (the encoded consumer secret and an ampersand)
                    // matches here, and oauth_signature_method, nonce and timestamp go unchecked,
                    // unlike Yahoo, which also takes HMAC-SHA1 signatures.
                    if (client == null || parameters["oauth_signature"] != OAuthEncode(client[1]) + "&" || parameters["oauth_callback"] == null)
                    {
                        Send(res, 401, "text/plain", "Unknown oauth_consumer_key, wrong oauth_signature or no oauth_callback.");
                    }
                    else
                    {
                        grant = new Grant { Client = client[0], Redirect = parameters["oauth_callback"], Secret = NewKey() };
                        var token = Issue("yahoo:request", grant);
                        Send(res, 200, "application/x-www-form-urlencoded", "oauth_token=" + token + "&oauth_token_secret=" + grant.Secret + "&oauth_expires_in=3600&xoauth_request_auth_url="
                            + HttpUtility.UrlEncode(self + "yahoo/request_auth?oauth_token=" + token) + "&oauth_callback_confirmed=true");
                    }
                    break;
                case "/yahoo/request_auth":
                    if (!grants.TryGetValue("yahoo:request:" + parameters["oauth_token"], out grant))
                        Send(res, 400, "text/plain", "Unknown oauth_token.");
                    else if (Form(req, res, raw[0], parameters))
                        break;
                    else if (parameters["deny"] != null)
                        res.Redirect(Append(grant.Redirect, "error_reason=user_denied&oauth_token=" + HttpUtility.UrlEncode(parameters["oauth_token"])));
                    else
                    {
                        grant.User = NewUser(parameters);
                        grant.Verifier = NewKey();
                        res.Redirect(Append(grant.Redirect, "oauth_token=" + HttpUtility.UrlEncode(parameters["oauth_token"]) + "&oauth_verifier=" + grant.Verifier));
                    }
                    break;
                case "/yahoo/get_token":
                    // Again only a PLAINTEXT signature matches, and the answer carries no
                    // oauth_session_handle, so the access token cannot be renewed as Yahoo's can.
                    if ((grant = Take("yahoo:request:" + parameters["oauth_token"])) == null || grant.User == null || grant.Client != parameters["oauth_consumer_key"] || grant.Verifier != parameters["oauth_verifier"]
                        || parameters["oauth_signature"] != OAuthEncode(clients.First(c => c[0] == grant.Client)[1]) + "&" + OAuthEncode(grant.Secret))
                    {
                        Send(res, 401, "text/plain", "Unknown or used oauth_token, or wrong oauth_consumer_key, oauth_verifier or oauth_signature.");
                    }
                    else
                    {
                        var access = new Grant { Client = grant.Client, Secret = NewKey(), User = grant.User };
                        Send(res, 200, "application/x-www-form-urlencoded", "oauth_token=" + Issue("yahoo:token", access) + "&oauth_token_secret=" + access.Secret
                            + "&oauth_expires_in=3600&xoauth_yahoo_guid=" + grant.User.Id);
                    }
                    break;
                case "/sts/login":
                    client = clients.FirstOrDefault(c => c[0] == parameters["realm"]);
                    if (client == null || parameters["redirect_uri"] == null || !parameters["redirect_uri"].StartsWith("/"))
                    {
                        Send(res, 400, "text/plain", "Unknown realm, or redirect_uri is not a path starting with /.");
                    }
                    else if (!Form(req, res, raw[0], parameters))
                    {
                        var back = new Uri(new Uri(parameters["realm"]), parameters["redirect_uri"]).AbsoluteUri;
                        if (parameters["deny"] != null)
                            res.Redirect(Append(back, "error_reason=user_denied"));
                        else
                            res.Redirect(Append(back, WrapToken(NewUser(parameters), parameters["realm"], client[1], self + "sts/", parameters["deflate"] == "true")));
                    }
                    break;
                default:
                    if (path.StartsWith("/yahoo/profile/") && req.HttpMethod == "GET")
                        YahooProfile(req, res, path.Substring("/yahoo/profile/".Length), raw[0], raw.Length > 1 ? raw[1] : "", parameters);
                    else
                        Send(res, 404, "text/plain", "Not found.");
                    break;
            }
        }

        /// <summary>Checks the request's OAuth 1.0 HMAC-SHA1 signature (RFC 5849 3.4) and answers with the token's user.</summary>
        private static void YahooProfile(HttpListenerRequest req, HttpListenerResponse res, string guid, string rawPath, string query, NameValueCollection parameters)
        {
            Grant grant;
            // OAuth parameters are read only from the query string, not from an Authorization
            // header as Yahoo also allows, and the nonce and timestamp are signed but never
            // checked, while Yahoo refuses stale timestamps.
            if (!grants.TryGetValue("yahoo:token:" + parameters["oauth_token"], out grant) || grant.Client != parameters["oauth_consumer_key"] || parameters["oauth_signature_method"] != "HMAC-SHA1")
            {
                Send(res, 401, "text/plain", "Unknown oauth_token or oauth_consumer_key, or oauth_signature_method is not HMAC-SHA1.");
                return;
            }
            var signedParameters = query.Split('&').Where(s => s.Length > 0).Select(s => s.Split(new[] { '=' }, 2))
                .Select(a => new { Name = OAuthEncode(HttpUtility.UrlDecode(a[0])), Value = OAuthEncode(a.Length > 1 ? HttpUtility.UrlDecode(a[1]) : "") })
                .Where(a => a.Name != "oauth_signature")
                .OrderBy(a => a.Name, StringComparer.Ordinal).ThenBy(a => a.Value, StringComparer.Ordinal);
            var baseString = "GET&" + OAuthEncode(req.Url.Scheme + "://" + req.Url.Authority.ToLowerInvariant() + rawPath)
                + "&" + OAuthEncode(string.Join("&", signedParameters.Select(a => a.Name + "=" + a.Value)));
            var key = OAuthEncode(clients.First(c => c[0] == grant.Client)[1]) + "&" + OAuthEncode(grant.Secret);
            var signature = Convert.ToBase64String(new HMACSHA1(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(baseString)));
            if (parameters["oauth_signature"] != signature)
                Send(res, 401, "text/plain", "Invalid OAuth signature.");
            else if (guid != grant.User.Id)
                Send(res, 403, "text/plain", "The guid is not the token's user.");
            else
                Json(res, 200, new { profile = new { guid = grant.User.Id, name = grant.User.Name, givenName = Given(grant.User), familyName = Family(grant.User), emails = new[] { new { handle = grant.User.Email, primary = true } } } });
        }

        /// <summary>The wrap_access_token query of an OAuth WRAP answer: a simple web token signed with HMAC-SHA256, raw-deflated when asked.</summary>
        private static string WrapToken(User user, string audience, string key, string issuer, bool deflate)
        {
            var token = HttpUtility.UrlEncode("http://schemas.sitefinity.com/ws/2011/06/identity/claims/userid") + "=" + HttpUtility.UrlEncode(user.Id)
                + "&" + HttpUtility.UrlEncode("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name") + "=" + HttpUtility.UrlEncode(user.Name)
                + "&Issuer=" + HttpUtility.UrlEncode(issuer) + "&Audience=" + HttpUtility.UrlEncode(audience)
                + "&ExpiresOn=" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600);
            token += "&HMACSHA256=" + HttpUtility.UrlEncode(Convert.ToBase64String(new HMACSHA256(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(token))));
            if (!deflate)
                return "wrap_access_token=" + HttpUtility.UrlEncode(token) + "&wrap_access_token_expires_in=3600";
            var buffer = new MemoryStream();
            using (var stream = new DeflateStream(buffer, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(token);
                stream.Write(bytes, 0, bytes.Length);
            }
            return "wrap_access_token=" + HttpUtility.UrlEncode(Convert.ToBase64String(buffer.ToArray())) + "&wrap_deflated=true&wrap_access_token_expires_in=3600";
        }

        /// <summary>On GET, answers with the sign-in form (the query kept as hidden fields) and returns true.</summary>
        private static bool Form(HttpListenerRequest req, HttpListenerResponse res, string path, NameValueCollection parameters)
        {
            if (req.HttpMethod != "GET") return false;
            var hidden = string.Concat(parameters.AllKeys.Where(k => k != null).Select(k =>
                "<input type=\"hidden\" name=\"" + HttpUtility.HtmlAttributeEncode(k) + "\" value=\"" + HttpUtility.HtmlAttributeEncode(parameters[k]) + "\">"));
            Send(res, 200, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><title>Sign in</title></head><body><form method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(path) + "\">"
                + hidden + "<p><label>Name <input name=\"name\"></label></p><p><label>E-mail <input name=\"email\"></label></p>"
                + "<input type=\"submit\" value=\"Sign in\"> <input type=\"submit\" name=\"deny\" value=\"Deny\"></form></body></html>");
            return true;
        }

        /// <summary>The user of the posted form; the id is derived from the e-mail, so it is the same on every sign-in.</summary>
        private static User NewUser(NameValueCollection parameters)
        {
            var email = (parameters["email"] ?? "").Trim();
            var hash = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
            return new User { Id = Hex(hash.Take(16)), Name = (parameters["name"] ?? "").Trim(), Email = email };
        }

        private static string Given(User user) { return user.Name.Split(new[] { ' ' }, 2)[0]; }

        private static string Family(User user) { var parts = user.Name.Split(new[] { ' ' }, 2); return parts.Length > 1 ? parts[1] : ""; }

        private static string Issue(string kind, Grant grant)
        {
            var key = NewKey();
            grants[kind + ":" + key] = grant;
            return key;
        }

        /// <summary>Removes and returns a single-use grant, or null.</summary>
        private static Grant Take(string key)
        {
            Grant grant;
            if (grants.TryGetValue(key, out grant)) grants.Remove(key);
            return grant;
        }

        private static string NewKey()
        {
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            return Hex(bytes);
        }

        private static string Hex(IEnumerable<byte> bytes) { return string.Concat(bytes.Select(b => b.ToString("x2"))); }

        /// <summary>RFC 5849 3.6 percent-encoding: only A-Z a-z 0-9 - . _ ~ stay as they are.</summary>
        private static string OAuthEncode(string value)
        {
            return string.Concat(Encoding.UTF8.GetBytes(value).Select(b =>
                (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '.' || b == '_' || b == '~' ? ((char)b).ToString() : "%" + b.ToString("X2")));
        }

        private static string Append(string url, string query) { return url + (url.Contains("?") ? "&" : "?") + query; }

        private static void Json(HttpListenerResponse res, int status, object value)
        {
            Send(res, status, "application/json; charset=utf-8", new JavaScriptSerializer().Serialize(value));
        }

        private static void Send(HttpListenerResponse res, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
