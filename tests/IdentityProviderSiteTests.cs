/*
 * Drives the site over HTTP through the shared SiteFixture to test the identity provider endpoints
 * under /IdentityProviders/. It covers the provider list in four formats, and signing in through
 * each provider to the WRAP endpoint and on to a token for the relying party at rp/. Through
 * starts a sign-in, scrapes the provider form's hidden fields and posts them back with a chosen
 * name and e-mail. The test follows the result to the WRAP endpoint, and Claims then follows it to
 * the callback, checks the state and trades the code for a token's claims. Each CookieContainer
 * acts as one browser session.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Xunit;

// The identity providers under /IdentityProviders/: the relying party's list of them, and signing in
// through each one (the external services are the sign-in stand-in) back to the relying party.
[Collection("Site")]
public class IdentityProviderSiteTests
{
    /// <summary>
    /// Wrap is the token service's endpoint path; Claim is the prefix of the claim type names read
    /// from the token.
    /// </summary>
    private const string Wrap = "/Authenticate/WRAPv0.9", Claim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/";
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private readonly SiteFixture site;
    private readonly string client, start;

    public IdentityProviderSiteTests(SiteFixture site)
    {
        this.site = site;
        client = site.BaseUrl + "rp/";
        // Every sign-in starts with the relying party as both client and redirect target, and with
        // state st8, which Claims expects to get back unchanged.
        start = "?client_id=" + E(client) + "&redirect_uri=" + E(client) + "&state=st8";
    }

    private static string E(string value) => HttpUtility.UrlEncode(value);

    private static NameValueCollection Query(string url) => HttpUtility.ParseQueryString(new Uri(url).Query);

    // Starts a sign-in with the provider and answers the stand-in's form; returns where the stand-in sends the browser back.
    private string Through(string provider, CookieContainer jar, string name, string email, bool deny = false)
    {
        // The provider endpoint redirects to the provider's form page; that page is fetched with
        // the same jar so the session cookie set here goes along.
        var page = site.Get("/IdentityProviders/" + provider + start, jar).Location;
        // Collects each hidden input as an HTML-decoded name and value so the post carries back
        // exactly what the page held; two inputs of one name would make ToDictionary throw.
        var form = Regex.Matches(site.Get(page, jar).Body, "type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"").Cast<Match>()
            .ToDictionary(m => HttpUtility.HtmlDecode(m.Groups[1].Value), m => HttpUtility.HtmlDecode(m.Groups[2].Value));
        form["name"] = name;
        form["email"] = email;
        // Adding a deny field makes the form answer with a refusal instead of a sign-in.
        if (deny)
            form["deny"] = "Deny";
        // The form is posted to the page's path without its query, since the fields carry the
        // data; the answer's location is where the browser returns to the site.
        return site.Post(page.Split('?')[0], form, jar).Location;
    }

    // Follows the token service's answer to the relying party and buys a token with the code: its claims.
    private NameValueCollection Claims(SiteResponse toCallback)
    {
        Assert.StartsWith(client + "?", toCallback.Location);
        var query = Query(toCallback.Location);
        Assert.Equal("st8", query["wrap_client_state"]);
        // Trades the verification code for a token at the WRAP endpoint. The body is form-encoded,
        // and its wrap_access_token value is itself a form-encoded list of claims, hence the two
        // ParseQueryString calls.
        var response = site.Post(Wrap, new Dictionary<string, string> { ["wrap_client_id"] = client, ["wrap_client_secret"] = "demo-secret",
            ["wrap_verification_code"] = query["wrap_verification_code"], ["wrap_callback"] = client });
        Assert.Equal(200, response.Status);
        return HttpUtility.ParseQueryString(HttpUtility.ParseQueryString(response.Body)["wrap_access_token"]);
    }

    [Fact]
    public void ListServesTheProvidersAsHtmlJsonScriptAndAtom()
    {
        // {0} takes the format extension, or nothing, so every format is asked with the same
        // query.
        var list = "/IdentityProviders/list{0}?client_id=" + E(client) + "&state=st8";
        var atom = site.Get(string.Format(list, ".atom"));
        Assert.StartsWith("application/atom+xml", atom.Headers["Content-Type"]);
        var entries = XDocument.Parse(atom.Body).Root.Elements(Atom + "entry").ToList();
        var names = new[] { "Local", "Windows", "Google", "LiveId", "Yahoo", "Sts" };
        // The Atom entries list the providers in this order, each id being urn:identity-providers:
        // plus the provider key and each summary the bare key.
        Assert.Equal(names.Select(n => "urn:identity-providers:" + n), entries.Select(e => (string)e.Element(Atom + "id")));
        Assert.Equal(names, entries.Select(e => (string)e.Element(Atom + "summary")));
        Assert.Equal("This site", (string)entries[0].Element(Atom + "title"));
        Assert.Equal("Partner token service", (string)entries[5].Element(Atom + "title"));
        var urls = entries.Select(e => (string)e.Elements(Atom + "link").Single(l => (string)l.Attribute("rel") == "alternate").Attribute("href")).ToList();
        // The first entry links to this site's sign-in form, whose return URL is the WRAP endpoint
        // with the client id; the others link to their provider endpoints with the list's client
        // and state.
        Assert.StartsWith(site.BaseUrl + "Authenticate/SignIn?ReturnUrl=" + E(Wrap + "?wrap_client_id="), urls[0]);
        Assert.Equal(names.Skip(1).Select(n => site.BaseUrl + "IdentityProviders/" + n + "?client_id=" + E(client) + "&state=st8"), urls.Skip(1));

        var json = site.Get(string.Format(list, ".json"));
        Assert.StartsWith("application/json", json.Headers["Content-Type"]);
        // JSON and Atom must give the same login URLs and display names in the same order, matched
        // here by regex over the raw JSON text.
        Assert.Equal(urls, Regex.Matches(json.Body, "\"LoginUrl\":\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value));
        Assert.Equal(entries.Select(e => (string)e.Element(Atom + "title")), Regex.Matches(json.Body, "\"DisplayName\":\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value));
        var js = site.Get(string.Format(list, ".js"));
        Assert.StartsWith("text/javascript", js.Headers["Content-Type"]);
        // Without a callback parameter the script wraps the JSON in identityProviders(...).
        Assert.Equal("identityProviders(" + json.Body + ");", js.Body);
        // The callback is not passed on to the log-in URLs.
        Assert.Equal("my.cb(" + json.Body + ");", site.Get(string.Format(list, ".js") + "&callback=my.cb").Body);
        // A callback that starts with a digit is refused with 400.
        Assert.Equal(400, site.Get(string.Format(list, ".js") + "&callback=1bad").Status);
        foreach (var format in new[] { "", ".html" })
        {
            var html = site.Get(string.Format(list, format));
            Assert.StartsWith("text/html", html.Headers["Content-Type"]);
            // For HTML, both with and without the .html extension, the test only checks that every
            // URL and title appears in the page.
            Assert.All(urls.Concat(entries.Select(e => (string)e.Element(Atom + "title"))), text => Assert.Contains(text, html.Body));
        }
        // A missing or unknown client_id is a bad request.
        Assert.Equal(400, site.Get("/IdentityProviders/list.json").Status);
        Assert.Equal(400, site.Get("/IdentityProviders/list.json?client_id=nope").Status);
    }

    /// <summary>
    /// For the Sts provider the expected e-mail claim differs from the one posted in the form, so
    /// that claim comes from the site's stored account.
    /// </summary>
    [Theory]
    [InlineData("Google", "Gina Google", "gina@example.org", "gina@example.org")]
    [InlineData("LiveId", "Liv Live", "liv@example.org", "liv@example.org")]
    [InlineData("Yahoo", "Yan Yahoo", "yan@example.org", "yan@example.org")]
    [InlineData("Sts", "sam", "sam@example.org", "sam@test.com")]
    public void ExternalProviderSignsInTheUserOfItsForm(string provider, string name, string email, string storedEmail)
    {
        var jar = new CookieContainer();
        var response = site.Get(Through(provider, jar, name, email), jar);
        Assert.StartsWith(Wrap + "?", response.Location);
        // The iden_prov cookie records which provider was used; the remembered-provider test
        // copies it into a new jar.
        Assert.Contains("iden_prov=" + provider, response.Headers["Set-Cookie"]);
        var claims = Claims(site.Get(response.Location, jar));
        Assert.Equal(name, claims[Claim + "name"]);
        Assert.Equal(storedEmail, claims[Claim + "emailaddress"]);
    }

    [Fact]
    public void ExternalUserKeepsItsOwnAccountOnly()
    {
        // Without an e-mail, the second sign-in finds the account of the first.
        for (var i = 0; i < 2; i++)
        {
            var jar = new CookieContainer();
            // The first pass creates an account for a user with no e-mail; the second must find
            // that same account and sign in under the same name.
            Assert.Equal("Nemo NoMail", Claims(site.Get(site.Get(Through("Google", jar, "Nemo NoMail", ""), jar).Location, jar))[Claim + "name"]);
        }
        // The e-mail of this site's admin does not make the provider's user the admin.
        var other = new CookieContainer();
        // A provider user who gives the e-mail of this site's existing account is not matched to
        // it, and the site answers 500 instead of signing in.
        Assert.Equal(500, site.Get(Through("Google", other, "Mallory", "admin@example.com"), other).Status);
    }

    [Fact]
    public void StsReturnsOnlyWithinTheSite()
    {
        var jar = new CookieContainer();
        // The state is replaced by the base64 of an absolute URL on another host; the site
        // redirects only to its path /x, so the browser stays on this site.
        var state = Convert.ToBase64String(Encoding.UTF8.GetBytes("http://example.org/x"));
        Assert.Equal("/x", site.Get(Regex.Replace(Through("Sts", jar, "sam", "sam@example.org"), "state=[^&]*", "state=" + E(state)), jar).Location);
    }

    [Fact]
    public void ProvidersAreNotSentTheSessionId()
    {
        // The relying party's state is the session id of the AuthSession cookie, which this site shares.
        var jar = new CookieContainer();
        // The relying party's redirect carries the session id, 64 hex digits, as
        // wrap_client_state.
        var session = Regex.Match(site.Get(client, jar).Location, "wrap_client_state=([0-9A-F]{64})").Groups[1].Value;
        Assert.NotEmpty(session);
        // One provider gets a plain state that must differ from the session id; the other gets a
        // base64 state whose decoded text must not contain it.
        Assert.NotEqual(session, Query(site.Get("/IdentityProviders/LiveId" + start, jar).Location)["state"]);
        Assert.DoesNotContain(session, Encoding.UTF8.GetString(Convert.FromBase64String(Query(site.Get("/IdentityProviders/Google" + start, jar).Location)["state"])));
    }

    [Fact]
    public void LocalLoginUrlLeadsThroughTheSignInFormToTheRelyingParty()
    {
        // The first Atom entry is this site's own; its link is the sign-in form with the WRAP
        // return URL, so posting credentials there leads on to the callback.
        var entry = XDocument.Parse(site.Get("/IdentityProviders/list.atom" + start).Body).Root.Elements(Atom + "entry").First();
        var jar = new CookieContainer();
        var response = site.Post(entry.Element(Atom + "link").Attribute("href").Value, new Dictionary<string, string> { ["username"] = "admin", ["password"] = "Passw0rd!" }, jar);
        Assert.Equal("admin", Claims(site.Get(response.Location, jar))[Claim + "name"]);
    }

    [Fact]
    public void WindowsSignsInTheHostsUserOnly()
    {
        // Without credentials the Windows endpoint answers 401, and BasicAuthenticationModule adds
        // a Basic challenge whose realm is the request host.
        var challenge = site.Get("/IdentityProviders/Windows" + start);
        Assert.Equal(401, challenge.Status);
        Assert.Equal("Basic realm=\"127.0.0.1\"", challenge.Headers["WWW-Authenticate"]);
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:Passw0rd!"));
        // No cookie jar is used: the Authorization header is sent on each request, including the
        // one to the WRAP endpoint.
        var response = site.Get("/IdentityProviders/Windows" + start, null, basic);
        Assert.StartsWith(Wrap + "?", response.Location);
        Assert.Equal("admin", Claims(site.Get(response.Location, null, basic))[Claim + "name"]);
    }

    [Theory]
    [InlineData("Google", "access_denied")]
    [InlineData("LiveId", "access_denied")]
    [InlineData("Yahoo", "user_denied")]
    public void DenialReachesTheRelyingParty(string provider, string reason)
    {
        var jar = new CookieContainer();
        var response = site.Get(Through(provider, jar, "Dan Deny", "dan@example.org", deny: true), jar);
        Assert.StartsWith(Wrap + "?", response.Location);
        // The denial reaches the relying party as wrap_error_reason with the original state, and
        // the reason text depends on the provider.
        Assert.Equal(client + "?wrap_error_reason=" + reason + "&wrap_client_state=st8", site.Get(response.Location, jar).Location);
    }

    [Theory]
    [InlineData("Google")]
    [InlineData("LiveId")]
    public void ReturnInAnotherBrowserSessionIsRefused(string provider) =>
        Assert.Equal(400, site.Get(Through(provider, new CookieContainer(), "Otto Other", "otto@example.org")).Status);

    [Fact]
    public void RememberedProviderIsAskedAgain()
    {
        var jar = new CookieContainer();
        site.Get(Through("LiveId", jar, "Rita Remembered", "rita@example.org"), jar);
        var remembered = new CookieContainer();
        // Only the iden_prov cookie is copied into the new jar, so the redirect below depends on
        // that cookie alone and not on a session.
        remembered.Add(jar.GetCookies(new Uri(site.BaseUrl))["iden_prov"]);
        var response = site.Get(Wrap + "?wrap_client_id=" + E(client) + "&wrap_callback=" + E(client), remembered);
        // The WRAP endpoint sends the browser straight to the remembered provider's authorisation
        // page instead of the sign-in form.
        Assert.Matches("^http://127\\.0\\.0\\.1:\\d+/live/auth\\?", response.Location);
        // Also without a callback, when the code is to be shown on a page.
        Assert.Matches("^http://127\\.0\\.0\\.1:\\d+/live/auth\\?", site.Get(Wrap + "?wrap_client_id=" + E(client), remembered).Location);
    }
}
