/*
 * Issues Simple Web Tokens through SwtIssuer and reads them back through a
 * SecurityTokenHandlerCollection that holds the WRAP issuer name registry and token resolver.
 * Tokens are signed with the symmetric key configured for the Issuer URL. A token under any other
 * issuer name finds no key. The tests check that claims and lifetime survive the round trip. They
 * also check that altered, expired or unknown-issuer tokens are refused with a WebFaultException
 * carrying 401 and a fixed description.
 */
using System;
using System.Linq;
using System.Net;
using EndpointAddress = System.ServiceModel.EndpointAddress;
using System.ServiceModel.Web;
using System.Xml.Linq;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Tokens;
using Telerik.Platform.Core;
using Telerik.Platform.Core.Web;
using Telerik.Security;
using Telerik.Security.Authentication;
using Telerik.Security.Authentication.SimpleWebTokens;
using Telerik.Security.Configuration;
using Xunit;

public class SimpleWebTokenTests
{
    // The token service's WRAP URL, a security token issuer in App_Data/Configuration/SecurityConfig.config.
    private const string Issuer = "http://127.0.0.1:8085/Authenticate/WRAPv0.9";
    /// <summary>
    /// The relying party address that every issued token applies to.
    /// </summary>
    private const string Audience = "http://127.0.0.1:8086/";

    private static byte[] Key => SecurityManager.HexToByte(Config.Get<SecurityConfig>().SecurityTokenIssuers[new Uri(Issuer)].SymmetricKey);

    [Fact]
    public void IssuedTokenReadsBackWithItsClaimsAndValidates()
    {
        // Claim values holding '&', '=' and '+' must survive the token's form-encoded layout and
        // read back intact.
        var token = Issue(Issuer, new Claim(ClaimTypes.Name, "ann & bob"), new Claim("role", "a=b+c"));
        // The issuer gives tokens a one-hour lifetime.
        Assert.Equal(TimeSpan.FromHours(1), token.ValidTo - token.ValidFrom);

        var identity = Assert.Single(ReadAndValidate(token.RawToken));
        // Claims come back in their issued order, and each one carries the configured issuer name.
        Assert.Equal(new[] { ClaimTypes.Name + " ann & bob", "role a=b+c" }, identity.Claims.Select(c => c.ClaimType + " " + c.Value));
        Assert.All(identity.Claims, c => Assert.Equal(Issuer, c.Issuer));
    }

    [Fact]
    public void ChangedExpiredOrUnknownIssuersTokenIsRefusedWith401()
    {
        var raw = Issue(Issuer, new Claim("role", "user")).RawToken;
        // Changing a claim in the signed text without re-signing must fail the HMAC check.
        AssertRefused(raw.Replace("role=user", "role=admin"), "The token signature is not valid.");

        // The lifetime runs from two hours ago to one hour ago and the token is signed with the
        // right key, so only expiry can fail.
        var past = DateTime.UtcNow.AddHours(-2);
        var expired = (SimpleWebToken)new SimpleWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[] { new Claim("role", "user") }, "WRAP"),
            TokenIssuerName = Issuer,
            AppliesToAddress = Audience,
            SigningCredentials = new SymmetricSigningCredentials(Key),
            Lifetime = new Lifetime(past, past.AddHours(1))
        });
        AssertRefused(expired.RawToken, "The token has expired.");
        // Fields appended after the signature, a second role and a later ExpiresOn, are reported
        // as a bad signature rather than accepted as a longer lifetime.
        AssertRefused(expired.RawToken + "&role=admin&ExpiresOn=4102444800", "The token signature is not valid.");

        // Issue always signs with Key, but an issuer name absent from SecurityTokenIssuers leaves
        // the resolver with no key to check against.
        AssertRefused(Issue("http://127.0.0.1:8087/other", new Claim("role", "user")).RawToken, "The token issuer \"http://127.0.0.1:8087/other\" has no known key.");
    }

    // As OAuthWrapHandler.GetAccessTokenResponse issues it, signed with the relying party's key.
    private static SimpleWebToken Issue(string issuer, params Claim[] claims)
    {
        // TokenType is the SWT URI, and BinaryExchange carries Key for the issuer to sign with.
        var request = new RequestSecurityToken
        {
            AppliesTo = new EndpointAddress(Audience),
            RequestType = RequestTypes.Issue,
            TokenType = "http://schemas.microsoft.com/ws/2010/07/identitymodel/tokens/swt",
            BinaryExchange = new BinaryExchange(Key, new Uri("http://www.w3.org"))
        };
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "WRAP"));
        // The configuration's issuer name becomes each claim's Issuer, which validation later
        // looks up.
        var configuration = new SecurityTokenServiceConfiguration(issuer);
        // AddOrReplace puts the SWT handler in place of any handler already registered for that
        // token type.
        configuration.SecurityTokenHandlers.AddOrReplace(new SimpleWebTokenHandler());
        var response = new SwtIssuer(configuration).Issue(principal, request);
        return (SimpleWebToken)response.RequestedSecurityToken.SecurityToken;
    }

    // As OAuthWrapHttpModule reads it: the raw token in a BinarySecurityToken element, through the
    // handlers ServiceConfiguration builds from a microsoft.identityModel section naming the SWT
    // handler, WrapIssuerNameRegistry and WrapIssuerTokenResolver. (Under Mono that section can't
    // come from this assembly's .config: once ConfigManager touches HostingEnvironment, System.Web's
    // configuration system replaces it.)
    private static ClaimsIdentityCollection ReadAndValidate(string rawToken)
    {
        // The registry and resolver are set in code, so no configuration section is read here.
        var handlers = new SecurityTokenHandlerCollection(new SecurityTokenHandlerConfiguration
        {
            IssuerNameRegistry = new WrapIssuerNameRegistry(),
            IssuerTokenResolver = new WrapIssuerTokenResolver()
        });
        handlers.AddOrReplace(new SimpleWebTokenHandler());
        // The WS-Security BinarySecurityToken element, with the SWT ValueType, holds the raw token
        // base64-encoded.
        var element = new XElement(XNamespace.Get("http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd") + "BinarySecurityToken",
            new XAttribute("ValueType", "http://schemas.xmlsoap.org/ws/2009/11/swt-token-profile-1.0"),
            rawToken.Base64Encode());
        using (var reader = element.CreateReader())
        {
            // CanReadToken must accept the element before ReadToken consumes the same reader.
            Assert.True(handlers.CanReadToken(reader));
            return handlers.ValidateToken(handlers.ReadToken(reader));
        }
    }

    private static void AssertRefused(string rawToken, string description)
    {
        // Refusals surface as WebFaultException<HttpError>, so both the status and the description
        // are checked.
        var fault = Assert.Throws<WebFaultException<HttpError>>(() => ReadAndValidate(rawToken));
        Assert.Equal(HttpStatusCode.Unauthorized, fault.StatusCode);
        Assert.Equal(description, fault.Detail.Description);
    }
}
