/*
 * Checks three OAuthUtility helpers on small inputs: URI cleaning, dropping a query's valueless
 * entry, and parsing a cookie header into a name/value collection.
 */
using System;
using System.Web;
using Telerik.Security.Authentication.IdentityProviders;
using Xunit;

public class OAuthUtilityTests
{
    [Fact]
    public void HelpersCleanUrisQueriesAndCookieHeaders()
    {
        // A doubled & at the end collapses to one, and a URI that needs no change comes back as
        // the same instance.
        Assert.Equal("http://127.0.0.1/a?x=1&", OAuthUtility.CleanUri(new Uri("http://127.0.0.1/a?x=1&&")).OriginalString);
        var clean = new Uri("http://127.0.0.1/a?x=1");
        Assert.Same(clean, OAuthUtility.CleanUri(clean));

        var query = HttpUtility.ParseQueryString("flag&x=1&y=2");
        Assert.Equal(new[] { "x", "y" }, OAuthUtility.GetCleanedNameValueCollection(query).AllKeys);
        // The valueless flag sits under the null key, which the cleaned copy drops while the
        // original collection keeps it.
        Assert.Equal("flag", query[null]);

        // Each segment is split at its last =, so a=b=c gives key a=b. Path counts as a cookie,
        // while HttpOnly, which has no =, is dropped. %2B decodes to + while a literal + stays,
        // and a repeated name keeps both values in order.
        var cookies = OAuthUtility.CollectCookiesFromHeaderString("sid=x%2By+z; Path=/; HttpOnly; a=b=c; sid=2");
        Assert.Equal(new[] { "sid", "Path", "a=b" }, cookies.AllKeys);
        Assert.Equal(new[] { "x+y+z", "2" }, cookies.GetValues("sid"));
        Assert.Equal("/", cookies["Path"]);
        Assert.Equal("c", cookies["a=b"]);
    }
}
