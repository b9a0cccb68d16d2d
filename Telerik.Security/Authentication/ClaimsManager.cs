/*
 * A static facade for claims-based sign-in on ASP.NET. Its static constructor registers one shared
 * ClaimsResolver in Sys.Container, and the user, principal and unauthorized-response methods all
 * hand their work to it. RegisterSecurityTokenService and RegisterIdentityProviders set up two
 * things at once. They register named issuer and identity-provider handler types in the container,
 * and they add one constrained route each to RouteTable.Routes. RegisterSecurityTokenService also
 * stores the service roots that GetLocalService and GetIssuer read, so those two return an empty
 * string until it has run. Session ids live in an HttpOnly "AuthSession" cookie that holds the
 * encrypted form of a random key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Hosting;
using System.Web.Routing;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Schema;
using System.Xml.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Web;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.Unity;
using ServiceConfiguration = Microsoft.IdentityModel.Configuration.ServiceConfiguration;


namespace Telerik.Security.Authentication {
  using Telerik.Configuration;
  using Telerik.Platform.Core;
  using Telerik.Platform.Core.Web;
  using Telerik.Security.Authentication.IdentityProviders;
  using Telerik.Security.Configuration;

  public static class ClaimsManager {
    /// <summary>
    /// Application-rooted virtual path of the token service, written only by
    /// RegisterSecurityTokenService. For example, application path "/app/" and url "Authenticate"
    /// give "/app/Authenticate/". It stays null before that call.
    /// </summary>
    private static String relativeServiceRoot;
    /// <summary>
    /// The url passed to RegisterSecurityTokenService with a trailing slash, relative to the
    /// application. It is the prefix of the route template.
    /// </summary>
    private static String localServiceRoot;

    /// <summary>
    /// The empty InjectionConstructor selects ClaimsResolver's parameterless constructor.
    /// ContainerControlledLifetimeManager makes every Resolver access return the same instance.
    /// </summary>
    static ClaimsManager() {
      Sys.Container.RegisterType<ClaimsResolver>(new ContainerControlledLifetimeManager(), new InjectionConstructor());
    }
    /// <summary>
    /// Gets the HttpApplication from the wrapper's service provider and forwards its HttpContext to
    /// the HttpContext overload.
    /// </summary>
    public static void SendUnauthorizedResponse(HttpContextBase context, bool includeBasicAuth = false) {
      HttpApplication app = (HttpApplication)context.GetService(typeof(HttpApplication));
      SendUnauthorizedResponse(app.Context, includeBasicAuth);
    }

    public static void SendUnauthorizedResponse(HttpContext context, bool includeBasicAuth = false) {
      Resolver.SendUnauthorizedResponse(context, includeBasicAuth);
    }

    public static bool ValidateUser(String user, String password, String domain = "") {
      return Resolver.ValidateUser(user, password, domain);
    }

    public static IClaimsPrincipal GetClaimsPrincipal(String username, String authenticationType, String issuer, String domain = "") {
      return Resolver.GetClaimsPrincipal(username, authenticationType, issuer, domain);
    }
    public static IClaimsPrincipal GetClaimsPrincipal(String identityProvider, NameValueCollection claims) {
      return Resolver.GetClaimsPrincipal(identityProvider, claims);
    }

    public static IClaimsPrincipal ValidatePrincipal(IClaimsPrincipal principal) {
      return Resolver.ValidatePrincipal(principal);
    }

    public static String GetLocalService(HttpContext context = null, String authScheme = null) {
      if (!relativeServiceRoot.IsNullOrEmpty()) {
        if (context == null) {
          context = HttpContext.Current;
        }
        if (context != null) {
          if (authScheme.IsNullOrEmpty()) {
            // With no scheme given, the configured DefaultScheme is used.
            authScheme = Config.Get<SecurityConfig>().ServiceNames.DefaultScheme;
          }
          return new Uri(new Uri(GetRealm(context)), relativeServiceRoot + authScheme).AbsoluteUri;
        }
      }
      return String.Empty;
    }

    public static void RegisterSecurityTokenService() {
      RegisterSecurityTokenService("Authenticate", false);
    }

    /// <summary>
    /// Registers the six token-service handlers under lowercased names and routes
    /// "{url}/{*Service}" to IssuerRouteHandler. When a route named "SecurityTokenService" already
    /// exists, nothing happens unless replace is true.
    /// </summary>
    public static void RegisterSecurityTokenService(String url, bool replace) {
      if (url.IsNullOrEmpty()) {
        throw new ArgumentNullException("url");
      }

      RouteCollection routes = RouteTable.Routes;
      if (routes["SecurityTokenService"] != null) {
        if (!replace) return; // if no need to replace the route - do nothing

        // The old route is removed before the service roots and handler registrations below are
        // overwritten.
        routes.Remove(routes["SecurityTokenService"]);
      }

      SecurityConfig security = Config.Get<SecurityConfig>();

      ServiceNamesElement names = security.ServiceNames;
      string appPath = VirtualPathUtility.AppendTrailingSlash(HostingEnvironment.ApplicationVirtualPath);

      // These two statics are shared with GetLocalService and RelativeServiceRoot, so they change
      // for every later caller.
      localServiceRoot = VirtualPathUtility.AppendTrailingSlash(url);
      relativeServiceRoot = VirtualPathUtility.Combine(appPath, localServiceRoot);

      // Each handler is keyed by its lowercased configured name. Its constructor gets the
      // configured name and that name appended to relativeServiceRoot, for example
      // "/app/Authenticate/" + name.
      string oauthWrapId = names.Wrap09.ToLowerInvariant();
      string oauthWrapUrl = relativeServiceRoot + names.Wrap09;
      Sys.Container.RegisterType<IssuerHttpHandler, OAuthWrapHandler>(oauthWrapId, new ContainerControlledLifetimeManager(), new InjectionConstructor(names.Wrap09, oauthWrapUrl));

      string oauth20Id = names.OAuth20.ToLowerInvariant();
      string oauth20Url = relativeServiceRoot + names.OAuth20;
      Sys.Container.RegisterType<IssuerHttpHandler, OAuth20Handler>(oauth20Id, new ContainerControlledLifetimeManager(), new InjectionConstructor(names.OAuth20, oauth20Url));

      string wsfedId = names.WSFederation.ToLowerInvariant();
      string wsfedUrl = relativeServiceRoot + names.WSFederation;
      Sys.Container.RegisterType<IssuerHttpHandler, WSFederationHandler>(wsfedId, new ContainerControlledLifetimeManager(), new InjectionConstructor(names.WSFederation, wsfedUrl));

      string infoId = names.SupportedSchemes.ToLowerInvariant();
      string infoUrl = relativeServiceRoot + names.SupportedSchemes;
      Sys.Container.RegisterType<IssuerHttpHandler, IssuerAuthInfoHandler>(infoId, new ContainerControlledLifetimeManager(), new InjectionConstructor(names.SupportedSchemes, infoUrl));

      string wrapSigninId = names.SignIn.ToLowerInvariant();
      string wrapSigninUrl = relativeServiceRoot + names.SignIn;
      Sys.Container.RegisterType<IssuerHttpHandler, SignInFormHandler>(wrapSigninId, new ContainerControlledLifetimeManager(), new InjectionConstructor(names.SignIn, wrapSigninUrl));

      string wrapSignoutId = names.SignOut.ToLowerInvariant();
      string wrapSignoutUrl = relativeServiceRoot + names.SignOut;
      Sys.Container.RegisterType<IssuerHttpHandler, SignOutHandler>(wrapSignoutId, new ContainerControlledLifetimeManager(), new InjectionConstructor(names.SignOut, wrapSignoutUrl));

      // Each service name is anchored with ^ and $ so the Service segment must equal one name
      // exactly. The names are placed into the regex as they are, so any regex metacharacters in
      // them keep their regex meaning.
      string pattern = "(^{0}$)|(^{1}$)|(^{2}$)|(^{3}$)|(^{4}$)|(^{5}$)";
      pattern = pattern.Arrange(names.Wrap09, names.OAuth20, names.WSFederation, names.SupportedSchemes, names.SignIn, names.SignOut);
      // "info" fills Service when the path ends at the root. The constraint on Service is the name
      // pattern, and ASP.NET routing matches constraints case-insensitively.
      RouteValueDictionary defaultValues = new RouteValueDictionary() { { "Service", "info" } };
      RouteValueDictionary urlMask = new RouteValueDictionary() { { "Service", pattern } };
      Route route = new Route(localServiceRoot + "{*Service}", defaultValues, urlMask, new IssuerRouteHandler());
      routes.Add("SecurityTokenService", route);
    }

    public static void RegisterIdentityProviders() {
      RegisterIdentityProviders("/", false);
    }

    /// <summary>
    /// Registers the providers list handler plus one handler per configured provider, then routes
    /// "{root}{ProviderName}/{*Params}" to IdentityProviderRouteHandler. As with the token service,
    /// an existing "IdentityProviders" route is kept unless replace is true.
    /// </summary>
    public static void RegisterIdentityProviders(String url, bool replace) {
      if (url.IsNullOrEmpty()) {
        throw new ArgumentNullException("url");
      }

      RouteCollection routes = RouteTable.Routes;
      if (routes["IdentityProviders"] != null) {
        if (!replace) return; // if no need to replace the route - do nothing

        routes.Remove(routes["IdentityProviders"]);
      }

      SecurityConfig security = Config.Get<SecurityConfig>();
      String applicationPath = VirtualPathUtility.AppendTrailingSlash(HostingEnvironment.ApplicationVirtualPath);
      ServiceNamesElement names = security.ServiceNames;
      String root;
      // With url "/" and a configured IdentityProviders name "P", root is "P/". With url "auth",
      // root is "auth/P/". providersRoot then prefixes the application path, for example
      // "/app/auth/P/".
      if (url == "/") {
        root = VirtualPathUtility.AppendTrailingSlash(names.IdentityProviders);
      }
      else {
        root = VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.AppendTrailingSlash(url) + names.IdentityProviders);
      }
      String providersRoot = VirtualPathUtility.Combine(applicationPath, root);

      // register the identity providers handler
      Sys.Container.RegisterType<IdentityProvidersHttpHandler>(new ContainerControlledLifetimeManager(), new InjectionConstructor(names.IdentityProviders, providersRoot));
      // Collects an alternation of anchored provider names that becomes the ProviderName route
      // constraint.
      StringBuilder builder = new StringBuilder();
      foreach (IdentityProviderElement provider in security.IdentityProviders.Values) {
        // try to register each IdentityProviderHandler
        if (!Sys.IsTypeRegistered<IdentityProviderHandler>(provider.Name.ToLowerInvariant())) {
          String providerUrl = providersRoot + provider.Name;
          // The configured IdentityProviderHandler type is the concrete type registered, built
          // with the provider name and a URL such as "/app/auth/P/" + name.
          Sys.Container.RegisterType(typeof(IdentityProviderHandler), provider.IdentityProviderHandler, provider.Name.ToLowerInvariant(),
            new ContainerControlledLifetimeManager(), new InjectionConstructor(provider.Name, providerUrl));
        }
        if (builder.Length > 0) {
          builder.Append('|');
        }
        builder.Append("(^").Append(provider.Name).Append("$)");
      }
      // The separator is added only when providers exist, so with zero providers the pattern
      // starts directly with the fixed list entries.
      if (builder.Length > 0) {
        builder.Append('|');
      }
      // The list variants are always accepted, so the default "list" and its format suffixes match
      // even with no providers configured.
      builder.Append("(^list$)|(^list.html$)|(^list.json$)|(^list.atom$)|(^list.js$)");
      RouteValueDictionary defaultValues = new RouteValueDictionary() { { "ProviderName", "list" } };
      RouteValueDictionary urlMask = new RouteValueDictionary() { { "ProviderName", builder.ToString() } };

      Route route = new Route(root + "{ProviderName}/{*Params}", defaultValues, urlMask, new IdentityProviderRouteHandler());
      routes.Add("IdentityProviders", route);
    }

    /// <summary>
    /// Configures an in-memory Enterprise Library cache under ValidationCodesCacheName, only if
    /// none is registered yet. It polls for expired items every 60 seconds and starts scavenging
    /// above 1000 items, removing 10 at a time. It is also marked as the default cache.
    /// </summary>
    public static void ConfigureValidationCodesCache() {
      if (!Sys.IsTypeRegistered<ICacheManager>(SecurityConst.ValidationCodesCacheName)) {
        Sys.ConfigureContainer(SecurityConst.ValidationCodesCacheName, (ConfigurationSourceBuilder configBuilder) =>
        configBuilder.ConfigureCaching().
        ForCacheManagerNamed(SecurityConst.ValidationCodesCacheName).
          WithOptions.
            PollWhetherItemsAreExpiredIntervalSeconds(60).
            StartScavengingAfterItemCount(1000).
            WhenScavengingRemoveItemCount(10).
        UseAsDefaultCache().
        StoreInMemory());
      }
    }

    public static String GetSessionId(bool encrypted) {
      return GetSessionId(HttpContext.Current, encrypted);
    }

    /// <summary>
    /// Reads the "AuthSession" cookie, which always stores the encrypted id. It returns that value
    /// as is when encrypted is true, or decrypts it otherwise. With no cookie, it creates a random
    /// 32 key, encrypts it, sets it as an HttpOnly response cookie and returns the requested form.
    /// With no context or request, it returns an empty string.
    /// </summary>
    public static String GetSessionId(HttpContext context, bool encrypted) {
      if (context != null) {
        HttpRequest request = context.Request;
        if (request != null) {
          HttpCookie cookie = request.Cookies["AuthSession"];
          if (cookie != null) {
            if (encrypted) {
              return cookie.Value;
            }
            return SecurityManager.DecryptData(cookie.Value);
          }
          String rawId = SecurityManager.GetRandomKey(32);
          String cypherId = SecurityManager.EncryptData(rawId);
          cookie = new HttpCookie("AuthSession", cypherId);
          cookie.HttpOnly = true;
          context.Response.Cookies.Add(cookie);
          if (encrypted) {
            return cypherId;
          }
          return rawId;
        }
      }
      return String.Empty;
    }

    public static void ClearSessionId() {
      ClearSessionId(HttpContext.Current);
    }
    /// <summary>
    /// Deletes the "AuthSession" cookie through CookieHelper using the name, path and domain read
    /// from the request cookie. Nothing happens when there is no context, request or cookie.
    /// </summary>
    public static void ClearSessionId(HttpContext context) {
      if (context != null) {
        HttpRequest request = context.Request;
        if (request != null) {
          HttpCookie cookie = request.Cookies["AuthSession"];
          if (cookie != null) {
            CookieHelper.DeleteCookie(context, cookie.Name, cookie.Path, cookie.Domain, false);
          }
        }
      }
    }

    public static String GetRealm(HttpContext context = null) {
      if (context == null) {
        context = HttpContext.Current;
      }

      if (context != null) {
        Uri app = new Uri(context.Request.Url, context.Request.ApplicationPath);
        return VirtualPathUtility.AppendTrailingSlash(app.AbsoluteUri);
      }

      return String.Empty;
    }

    /// <summary>
    /// Returns the local token-service URL only when the WS-Federation issuer of the default
    /// service is "localhost" or "." (any case). In every other case, including an external issuer,
    /// it returns an empty string.
    /// </summary>
    public static String GetIssuer(HttpContext context) {
      if (MicrosoftIdentityModelSection.Current != null) {
        ServiceElement service = MicrosoftIdentityModelSection.Current.ServiceElements.GetElement(ServiceConfiguration.DefaultServiceName);
        String issuer = service.FederatedAuthentication.WSFederation.Issuer;
        if (!issuer.IsNullOrEmpty()) {
          if (issuer.Equals("localhost", StringComparison.OrdinalIgnoreCase) || issuer.Equals(".", StringComparison.OrdinalIgnoreCase)) {
            // Uses the configured default scheme, and is empty until RegisterSecurityTokenService
            // has set the root.
            return GetLocalService(context);
          }
        }
      }

      return String.Empty;
    }

    public static IClaimsIdentity GetClaimsIdentity(MembershipUser user, String authenticationType, String issuer) {
      return Resolver.GetClaimsIdentity(user, authenticationType, issuer);
    }

    /// <summary>
    /// Never null: an empty string stands for a token service that has not been registered.
    /// </summary>
    public static String RelativeServiceRoot {
      get {
        return relativeServiceRoot ?? String.Empty;
      }
    }

    /// <summary>
    /// Resolved from the container on each access; the static constructor's registration makes it a
    /// single shared instance.
    /// </summary>
    private static ClaimsResolver Resolver {
      get {
        return Sys.Resolve<ClaimsResolver>();
      }
    }

  }

  /// <summary>
  /// A Windows Identity Foundation cookie transform that encrypts cookie bytes on Encode and
  /// decrypts them on Decode, using SecurityManager.
  /// </summary>
  public class EncryptionCookieTransform : CookieTransform {
    public override byte[] Decode(byte[] encoded) {
      return SecurityManager.DecryptData(encoded);
    }

    public override byte[] Encode(byte[] value) {
      return SecurityManager.EncryptData(value);
    }
  }
}
