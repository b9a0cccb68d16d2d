/*
 * Tests the relying party at rp/ against the token service's WRAP endpoint, over HTTP through the
 * shared SiteFixture. In the browser tests, rp/ sets an AuthSession cookie and redirects to the
 * WRAP endpoint with a state. SignIn posts the admin credentials to the sign-in form and returns
 * the callback URL, and the callback sets a FedAuth cookie. In the client tests, Token gets a
 * token by username and password and WithToken sends it in the Authorization header. Resign edits
 * a token and signs it again with the key from the site's security configuration, to check
 * refusals for signature and expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

// The relying party rp/: OAuthWrapHttpModule signs browsers in at the token service (web app profile)
// and takes access tokens in the Authorization header (client app profile).
[Collection("Site")]
public class RelyingPartySiteTests
{
    private readonly SiteFixture site;
    private readonly string rp, wrap;

    public RelyingPartySiteTests(SiteFixture site)
    {
        this.site = site;
        rp = site.BaseUrl + "rp/";
        wrap = site.BaseUrl + "Authenticate/WRAPv0.9";
    }

    private static string E(string value) => HttpUtility.UrlEncode(value);

    // From the token service's WRAP URL, through its sign-in, to the callback URL it sends the browser back to.
    private string SignIn(string wrapUrl, CookieContainer jar)
    {
        // The WRAP endpoint redirects a browser that is not signed in to the sign-in form; posting
        // there returns to the WRAP endpoint, whose next redirect is the callback with the code.
        var signIn = site.Get(wrapUrl, jar).Location;
        Assert.StartsWith("/Authenticate/SignIn?ReturnUrl=", signIn);
        var back = site.Post(signIn, new Dictionary<string, string> { ["username"] = "admin", ["password"] = "Passw0rd!" }, jar).Location;
        return site.Get(back, jar).Location;
    }

    // The access token of the password profile, as it stands in the response body.
    private string Token() =>
        Regex.Match(site.Post(wrap, new Dictionary<string, string> { ["wrap_client_id"] = rp, ["wrap_username"] = "admin", ["wrap_password"] = "Passw0rd!" }).Body,
            "wrap_access_token=([^&]+)").Groups[1].Value;

    private SiteResponse WithToken(string token) =>
        site.Get(rp + "Default.aspx", null, "WRAP access_token=\"" + token + "\"");

    // The token, edited and signed again with the key.
    private static string Resign(string token, byte[] key, Func<string, string> edit)
    {
        // The token arrives URL-encoded; the signature is its last field, so everything before
        // &HMACSHA256= is the signed text.
        var raw = HttpUtility.UrlDecode(token);
        raw = edit(raw.Substring(0, raw.IndexOf("&HMACSHA256=")));
        // The signature is the base64 HMAC-SHA256 of the UTF-8 text, URL-encoded as a field value,
        // and the whole token is URL-encoded once more, as Token returns it.
        using (var hmac = new HMACSHA256(key))
            return E(raw + "&HMACSHA256=" + E(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(raw)))));
    }

    private void AssertRefused(string message, SiteResponse response)
    {
        Assert.Equal(401, response.Status);
        // Every refusal carries a WRAP challenge naming the token service and the client id, and
        // gives the reason as the body.
        Assert.Equal("WRAP location=\"" + wrap + "\", client_id=\"" + rp + "\"", response.Headers["WWW-Authenticate"]);
        Assert.Equal(message, response.Body);
    }

    [Fact]
    public void BrowserSignsInAtTokenServiceAndGetsSessionCookie()
    {
        var jar = new CookieContainer();
        var response = site.Get(rp, jar);
        Assert.StartsWith("AuthSession=", response.Headers["Set-Cookie"]);
        var start = wrap + "?wrap_client_id=" + E(rp) + "&wrap_callback=" + E(rp + "Default.aspx") + "&wrap_client_state=";
        // The state must be exactly 64 uppercase hex digits, ending the redirect URL.
        var state = Regex.Match(response.Location, "^" + Regex.Escape(start) + "([0-9A-F]{64})$").Groups[1].Value;
        Assert.NotEmpty(state);
        var callback = SignIn(response.Location, jar);
        // The callback carries a hex verification code and the same state that the first redirect
        // gave.
        Assert.Matches("^" + Regex.Escape(rp + "Default.aspx?wrap_verification_code=") + "[0-9A-F]+&wrap_client_state=" + state + "$", callback);
        // Another browser's state is refused, and the code is not spent on it.
        response = site.Get(callback);
        Assert.Equal(400, response.Status);
        Assert.Contains("Invalid client state.", response.Body);
        response = site.Get(callback, jar);
        Assert.Equal(rp + "Default.aspx", response.Location);
        // The callback redirects to the page without the code and sets a FedAuth cookie limited to
        // path /rp and marked HttpOnly.
        Assert.Matches("^FedAuth=[^;]+; path=/rp; HttpOnly$", response.Headers["Set-Cookie"]);
        response = site.Get(rp + "Default.aspx", jar);
        Assert.Equal(200, response.Status);
        Assert.Contains("Signed in as admin", response.Body);
        Assert.Contains("/claims/emailaddress</dt><dd>admin@example.com</dd>", response.Body);
    }

    [Fact]
    public void CallbackReturnsToThePageWithItsQuery()
    {
        var jar = new CookieContainer();
        // The page's own query, with an encoded space and ampersand, must survive the round trip
        // through the token service.
        var response = site.Get(SignIn(site.Get(rp + "Default.aspx?b=x%20y%26z", jar).Location, jar), jar);
        Assert.StartsWith(rp + "Default.aspx?", response.Location);
        var query = HttpUtility.ParseQueryString(new Uri(response.Location).Query);
        // Only the page's own parameter is left; the WRAP parameters of the callback do not reach
        // the final URL.
        Assert.Equal(new[] { "b" }, query.AllKeys);
        Assert.Equal("x y&z", query["b"]);
        Assert.Contains("Signed in as admin", site.Get(response.Location, jar).Body);
    }

    [Fact]
    public void ClientSignsInWithTokenInAuthorizationHeaderWithoutCookie()
    {
        var response = WithToken(Token());
        Assert.Equal(200, response.Status);
        Assert.Contains("Signed in as admin", response.Body);
        // A request signed in by token gets no session cookie.
        Assert.Null(response.Headers["Set-Cookie"]);
    }

    [Fact]
    public void ChangedForeignOrExpiredTokenIsRefusedWithWrapChallenge()
    {
        var token = Token();
        // The signing key is the hex symmetricKey attribute in the site's security configuration;
        // SoapHexBinary turns it into the HMAC key bytes.
        var hex = Regex.Match(File.ReadAllText(site.Root + "/web/App_Data/Configuration/SecurityConfig.config"), "symmetricKey=\"(\\w+)").Groups[1].Value;
        var key = SoapHexBinary.Parse(hex).Value;
        // Re-signing without changes with the right key must pass, which shows Resign reproduces
        // the token format before any refusal is tested.
        Assert.Equal(200, WithToken(Resign(token, key, raw => raw)).Status);
        // Changing one letter of the name without signing again breaks the signature.
        AssertRefused("The token signature is not valid.", WithToken(token.Replace("%3dadmin%26", "%3dadmix%26")));
        // A well-formed signature made with a different key is refused too.
        AssertRefused("The token signature is not valid.", WithToken(Resign(token, new byte[32], raw => raw)));
        // ExpiresOn is set to a fixed value and the token is signed again with the right key, so
        // the signature holds and the refusal can only come from expiry.
        AssertRefused("The token has expired.", WithToken(Resign(token, key, raw => Regex.Replace(raw, "ExpiresOn=\\d+", "ExpiresOn=1000000000"))));
    }

    [Fact]
    public void ErrorReasonFromTokenServiceFailsWithItsMessage()
    {
        // An error reason in the callback query makes the page fail with 500, and the reason
        // appears HTML-encoded in the message.
        var response = site.Get(rp + "Default.aspx?wrap_error_reason=user_denied");
        Assert.Equal(500, response.Status);
        Assert.Contains("The security token service returned an error: &quot;user_denied&quot;", response.Body);
    }
}
