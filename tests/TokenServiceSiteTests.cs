/*
 * Drives the running site over HTTP to check the sign-in and sign-out pages, the Info challenge
 * and the WRAP endpoint. The relying party is BaseUrl plus "rp/", serving as both client id and
 * callback. Helpers build form dictionaries, sign in to get an auth cookie, and fetch a
 * verification code from the callback redirect. They also verify an access token by recomputing
 * its HMAC-SHA256 with the symmetric key read from web/'s SecurityConfig. The tests cover code,
 * password and refresh-token grants, plus refusals reported as wrap_error_reason bodies or
 * redirects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

// The token service's jobs under /Authenticate/, for the relying party and the user of web/'s settings.
[Collection("Site")]
public class TokenServiceSiteTests
{
    /// <summary>
    /// One WRAP path serves both the authorize GET and the token POST.
    /// </summary>
    private const string Wrap = "/Authenticate/WRAPv0.9", SignIn = "/Authenticate/SignIn";
    private static readonly Dictionary<string, string> Admin = Form("username", "admin", "password", "Passw0rd!");
    private readonly SiteFixture site;
    private readonly string client, callback;
    private readonly Dictionary<string, string> password;

    public TokenServiceSiteTests(SiteFixture site)
    {
        this.site = site;
        client = site.BaseUrl + "rp/";
        // Begins with '&' so it can be appended after wrap_client_id in Authorize.
        callback = "&wrap_callback=" + E(client);
        password = Form("wrap_client_id", client, "wrap_username", "admin", "wrap_password", "Passw0rd!");
    }

    private static string E(string value) => HttpUtility.UrlEncode(value);

    private static Dictionary<string, string> Form(params string[] pairs) =>
        Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => pairs[2 * i], i => pairs[2 * i + 1]);

    private CookieContainer SignedIn()
    {
        var jar = new CookieContainer();
        // With no ReturnUrl the sign-in answers 200, and the jar now holds the auth cookie.
        Assert.Equal(200, site.Post(SignIn, Admin, jar).Status);
        return jar;
    }

    private SiteResponse Authorize(string query, CookieContainer jar = null) => site.Get(Wrap + "?wrap_client_id=" + E(client) + query, jar);

    /// <summary>
    /// A signed-in authorize with the callback redirects there, and the code is read from that
    /// Location's query.
    /// </summary>
    private string Code(CookieContainer jar) =>
        HttpUtility.ParseQueryString(new Uri(Authorize(callback, jar).Location).Query)["wrap_verification_code"];

    // The response's fields, once its access token is checked: user, audience, signature with the relying party's key.
    private NameValueCollection Token(SiteResponse response)
    {
        Assert.Equal(200, response.Status);
        // Both the response body and the access token inside it are form-encoded.
        var fields = HttpUtility.ParseQueryString(response.Body);
        var token = fields["wrap_access_token"];
        var claims = HttpUtility.ParseQueryString(token);
        Assert.Equal("admin", claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"]);
        Assert.Equal(client, claims["Audience"]);
        // Takes the first symmetricKey attribute in the site's config and parses it as hex.
        var hex = Regex.Match(File.ReadAllText(site.Root + "/web/App_Data/Configuration/SecurityConfig.config"), "symmetricKey=\"(\\w+)").Groups[1].Value;
        var key = SoapHexBinary.Parse(hex).Value;
        // Everything before "&HMACSHA256=" is the signed text. Its HMAC over the UTF-8 bytes, in
        // base64, must equal that field.
        var signed = token.Substring(0, token.IndexOf("&HMACSHA256="));
        using (var hmac = new HMACSHA256(key))
            Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))), claims["HMACSHA256"]);
        return fields;
    }

    private static void AssertRefused(int status, string reason, SiteResponse response)
    {
        Assert.Equal(status, response.Status);
        // Refusals carry only wrap_error_reason in the body.
        Assert.Equal("wrap_error_reason=" + reason, response.Body);
    }

    [Fact]
    public void SignInShowsFormAgainOnWrongPasswordAndSetsCookieOnRightOne()
    {
        Assert.Contains("name=\"password\"", site.Get(SignIn).Body);
        // The form's action keeps the incoming query, still URL-encoded and with '&' written as
        // &amp; in the HTML.
        Assert.Contains("action=\"" + SignIn + "?ReturnUrl=%2F&amp;lang=en\"", site.Get(SignIn + "?ReturnUrl=%2F&lang=en").Body);
        var response = site.Post(SignIn, Form("username", "admin", "password", "bad"));
        // A failed sign-in is reported in a header, shows the form again and sets no cookie.
        Assert.Equal("Wrong username or password.", response.Headers["X-Authentication-Error"]);
        Assert.Contains("name=\"password\"", response.Body);
        Assert.Null(response.Headers["Set-Cookie"]);
        response = site.Post(SignIn, Admin);
        Assert.StartsWith(".ASPXAUTH=", response.Headers["Set-Cookie"]);
        Assert.Contains("You are signed in as admin.", response.Body);
        Assert.Contains("href=\"/Authenticate/SignOut\"", response.Body);
    }

    [Fact]
    public void SignInRedirectsOnlyWithinTheSite()
    {
        // (A local ReturnUrl: the WRAP sign-in test follows one.) Protocol-relative passes as relative, but only its path is kept.
        Assert.Equal("/x", site.Post(SignIn + "?ReturnUrl=" + E("//evil.example/x"), Admin).Location);
        // An absolute ReturnUrl to another host gets 400 instead of a redirect.
        Assert.Equal(400, site.Post(SignIn + "?ReturnUrl=" + E("http://evil.example/"), Admin).Status);
    }

    [Fact]
    public void SignOutExpiresCookiesAndReturnsToLocalUrl()
    {
        // Signed in first, so there are cookies to expire.
        var response = site.Get("/Authenticate/SignOut?ReturnUrl=" + E(SignIn), SignedIn());
        Assert.Equal(SignIn, response.Location);
        foreach (var name in new[] { ".ASPXAUTH", "iden_prov" })
            Assert.Matches("(^|,)" + Regex.Escape(name) + "=;[^,]*expires=[^;]*1999", response.Headers["Set-Cookie"]);
    }

    [Theory]
    [InlineData("http://evil.example/")]
    [InlineData("//evil.example/")]
    [InlineData("/\\evil.example/")]
    public void SignOutDoesNotRedirectToAnotherHost(string returnUrl)
    {
        // Absolute, protocol-relative and slash-backslash forms all get a plain 200 with no
        // Location.
        var response = site.Get("/Authenticate/SignOut?ReturnUrl=" + E(returnUrl));
        Assert.Equal(200, response.Status);
        Assert.Null(response.Location);
    }

    [Fact]
    public void InfoChallengesWithBasicAndWrap()
    {
        var response = site.Get("/Authenticate/Info");
        Assert.Equal(401, response.Status);
        // Two challenges in this order: Basic with BaseUrl as the realm, then WRAP.
        Assert.Equal(new[] { "Basic realm=\"" + site.BaseUrl + "\"", "WRAP" }, response.Headers.GetValues("WWW-Authenticate"));
    }

    [Fact]
    public void WrapSendsToSignInAndBackThenToCallbackWithCodeAndState()
    {
        var jar = new CookieContainer();
        // A client state with a space and '&' must come back decoded exactly.
        var response = Authorize(callback + "&wrap_client_state=" + E("a b&c"), jar);
        Assert.StartsWith(SignIn + "?ReturnUrl=", response.Location);
        // Posts the credentials to the sign-in URL with its ReturnUrl, then follows the returned
        // Location back to the WRAP endpoint with the same jar.
        response = site.Get(site.Post(response.Location, Admin, jar).Location, jar);
        Assert.StartsWith(client + "?", response.Location);
        var query = HttpUtility.ParseQueryString(new Uri(response.Location).Query);
        Assert.Matches("^[0-9A-F]{64}$", query["wrap_verification_code"]);
        Assert.Equal("a b&c", query["wrap_client_state"]);
    }

    [Fact]
    public void WithoutCallbackTheCodeIsShownOnAPage()
    {
        // Without wrap_callback, the 64-character code appears in the page title.
        Assert.Matches("<title>code=[0-9A-F]{64}</title>", Authorize("", SignedIn()).Body);
    }

    [Fact]
    public void CodeBuysSignedTokenOnce()
    {
        // The same form, including the registered secret, is posted twice.
        var form = Form("wrap_client_id", client, "wrap_client_secret", "demo-secret", "wrap_verification_code", Code(SignedIn()), "wrap_callback", client);
        var fields = Token(site.Post(Wrap, form));
        Assert.NotEmpty(fields["wrap_refresh_token"]);
        Assert.Equal("3600", fields["wrap_access_token_expires_in"]);
        // A second redemption of the same code is refused as expired.
        AssertRefused(400, "expired_verification_code", site.Post(Wrap, form));
    }

    [Fact]
    public void CodeIsRedeemedOnlyByItsClient() =>
        AssertRefused(400, "invalid_verification_code", site.Post(Wrap, Form("wrap_client_id", "uri:localhost", "wrap_verification_code", Code(SignedIn()))));

    [Fact]
    public void PasswordBuysTokenWrongPasswordIsUnauthorized()
    {
        Token(site.Post(Wrap, password));
        // A copy of the password form with only the password changed.
        var response = site.Post(Wrap, new Dictionary<string, string>(password) { ["wrap_password"] = "bad" });
        // The reason is the text "401", with a WRAP challenge header.
        AssertRefused(401, "401", response);
        Assert.Equal("WRAP", response.Headers["WWW-Authenticate"]);
    }

    [Fact]
    public void RefreshTokenBuysNewTokenGarbageIsUnauthorized()
    {
        var refresh = Token(site.Post(Wrap, password))["wrap_refresh_token"];
        // The refresh token alone, without client id or password, buys a new signed token.
        Token(site.Post(Wrap, Form("wrap_refresh_token", refresh)));
        AssertRefused(401, "401", site.Post(Wrap, Form("wrap_refresh_token", "garbage")));
    }

    [Fact]
    public void UnknownClientUnregisteredCallbackOrWrongSecretIsRefused()
    {
        // With a callback given, an unknown client is redirected to it with the error in the query
        // rather than in a body.
        Assert.Equal(client + "?wrap_error_reason=invalid_client_id", site.Get(Wrap + "?wrap_client_id=nope" + callback).Location);
        AssertRefused(401, "invalid_client_id", site.Post(Wrap, Form("wrap_client_id", "nope", "wrap_username", "admin", "wrap_password", "Passw0rd!")));
        // Starts with the registered text, but leaves it once the dot segment is resolved.
        Assert.Equal(site.BaseUrl + "evil/?wrap_error_reason=callback_not_registered", Authorize("&wrap_callback=" + E(client + "../evil/")).Location);
        // A wrong secret for a known client is also reported as invalid_client_id.
        AssertRefused(401, "invalid_client_id", site.Post(Wrap, Form("wrap_client_id", client, "wrap_client_secret", "wrong", "wrap_verification_code", "x", "wrap_callback", client)));
    }
}
