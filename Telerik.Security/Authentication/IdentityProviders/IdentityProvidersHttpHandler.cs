/*
 * Answers GET requests with the identity providers configured for the relying party named by the
 * client_id query parameter. The response format is chosen from the extension of the request path.
 * ProcessGetRequest looks up the relying party and removes any callback parameter from a copy of
 * the query string. It then hands the provider sequence to SendMessage, which dispatches to the
 * HTML, JSON, Atom or JavaScript writer. Each provider's details come from the
 * IdentityProviderHandler resolved by the lowercased provider name. Errors go through ReturnError,
 * which throws a 400 HttpException, and POST requests are rejected with a 400 as well.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Xml;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Security.Configuration;

namespace Telerik.Security.Authentication.IdentityProviders
{
    public class IdentityProvidersHttpHandler : IssuerHttpHandler
    {
        /// <summary>
        /// When set, SendHtml hands the whole HTML response to this delegate instead of filling the
        /// embedded template. Because it is static, the setting applies to every instance of the
        /// handler.
        /// </summary>
        public static Action<HttpContext, IEnumerable<IdentityProviderInfo>> RenderHtmlResponse { get; set; }

        public IdentityProvidersHttpHandler(string scheme, string url)
            : base(scheme, url)
        {
        }

        protected override void ProcessGetRequest(HttpContext context, SecurityTokenRequestMessage message)
        {
            // A missing client_id and a client_id that matches no configured relying party both
            // fall through to the same 400 error below.
            string clientId = context.Request.QueryString["client_id"];
            if (!clientId.IsNullOrEmpty())
            {
                RelyingPartyElement config;
                if (Config.Get<SecurityConfig>().RelyingParties.TryGetValue(clientId, out config))
                {
                    var queryParams = context.Request.QueryString;
                    string callback = queryParams["callback"];
                    if (!callback.IsNullOrEmpty())
                    {
                        // HttpRequest.QueryString is read-only, so a copy is made before callback
                        // is removed. This keeps the callback name out of the parameters that each
                        // provider handler receives.
                        queryParams = new NameValueCollection(context.Request.QueryString);
                        queryParams.Remove("callback");
                    }
                    // GetIdentityProviders is an iterator, so providers are resolved and queried
                    // only while the chosen writer enumerates the sequence.
                    SendMessage(context, GetIdentityProviders(context, config, queryParams), callback);
                    return;
                }
            }

            ReturnError(context, "Invalid or missing parameter \"client_id\".");
        }

        protected virtual IEnumerable<IdentityProviderInfo> GetIdentityProviders(HttpContext context, RelyingPartyElement config, NameValueCollection queryParams)
        {
            // Because this method uses yield, the null check and each handler lookup run only when
            // the result is first enumerated, not when the method is called.
            if (config == null)
                throw new ArgumentNullException("config");

            foreach (IdentityProviderNameElement name in config.IdentityProviders)
            {
                // Providers are produced in configuration order. The handler is looked up under
                // the lowercased name, so a configured name "Local" resolves as "local".
                yield return Sys.Resolve<IdentityProviderHandler>(name.Name.ToLowerInvariant()).GetIdentityProviderInfo(context, config, queryParams);
            }
        }

        protected override void ProcessPostRequest(HttpContext context, SecurityTokenRequestMessage message)
        {
            // disable POST requests since they cause browser HTTP redirections which will eventually fail due to the size of http-only cookies
            throw new HttpException(400, "Unsupported HTTP method. Supported methods are: (GET and OPTIONS).");
        }

        protected virtual void SendMessage(HttpContext context, IEnumerable<IdentityProviderInfo> identityProviders, string callback)
        {
            // The extension of the request path is lowercased, so ".JSON" selects JSON, and an
            // empty extension is served as HTML.
            string extension = VirtualPathUtility.GetExtension(context.Request.Url.AbsolutePath).ToLowerInvariant();
            switch (extension)
            {
                case "":
                case ".html":
                    SendHtml(context, identityProviders);
                    break;

                case ".json":
                    SendJson(context, identityProviders);
                    break;

                case ".atom":
                    SendAtom(context, identityProviders);
                    break;

                case ".js":
                    SendJavaScript(context, identityProviders, callback);
                    break;

                default:
                    ReturnError(context, "Unsupported message format. Supported message formats are: (HTML, JSON and ATOM).");
                    break;
            }
        }

        protected virtual void SendJson(HttpContext context, IEnumerable<IdentityProviderInfo> identityProviders)
        {
            HttpResponse response = context.Response;
            response.ContentType = "application/json";
            response.Write(GetJsonMessage(identityProviders));
        }

        protected virtual void SendJavaScript(HttpContext context, IEnumerable<IdentityProviderInfo> identityProviders, string callback)
        {
            // Without a callback, the JSON is wrapped in a call to identityProviders(...). A
            // supplied name is used only if IsValidCallbackName accepts it.
            if (callback.IsNullOrEmpty())
                callback = "identityProviders";
            else if (!IsValidCallbackName(callback))
            {
                ReturnError(context, "Invalid parameter \"callback\".");
                return;
            }
            HttpResponse response = context.Response;
            response.ContentType = "text/javascript";
            // For the callback "app.onProviders", the body is app.onProviders([...]);.
            response.Write(callback + "(" + GetJsonMessage(identityProviders) + ");");
        }

        private static bool IsValidCallbackName(string callback)
        {
            // Accepts one or more dot-separated identifiers. Each starts with a letter, underscore
            // or dollar sign and continues with letters, digits, underscores or dollar signs. For
            // example, "a.b_1" passes, while "a..b", "1a" and "f()" fail.
            return Regex.IsMatch(callback, @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$");
        }

        protected virtual string GetJsonMessage(IEnumerable<IdentityProviderInfo> identityProviders)
        {
            var sb = new StringBuilder();
            sb.Append("[");

            foreach (IdentityProviderInfo info in identityProviders)
            {
                // The length is 1 only right after the opening bracket, so a comma comes before
                // every object except the first.
                if (sb.Length > 1)
                    sb.Append(",");

                // Each provider becomes one object whose fields are Name, DisplayName, LoginUrl,
                // LogoutUrl and ImageUrl, in that order. An empty provider list gives [].
                sb.Append("{\"Name\":\"").Append(info.Name).Append("\",\"DisplayName\":\"").Append(info.DisplayName).Append("\",\"LoginUrl\":\"").Append(info.LoginUrl).Append("\",\"LogoutUrl\":\"").Append(info.LogoutUrl).Append("\",\"ImageUrl\":\"").Append(info.ImageUrl).Append("\"}");
            }

            sb.Append("]");

            return sb.ToString();
        }

        protected virtual void SendHtml(HttpContext context, IEnumerable<IdentityProviderInfo> identityProviders)
        {
            if (RenderHtmlResponse != null)
            {
                RenderHtmlResponse(context, identityProviders);
                return;
            }

            var assembly = typeof(IdentityProvidersHttpHandler).Assembly;
            // The page template is an embedded resource of this assembly, and the generated list
            // markup is combined with it through Arrange.
            string template = assembly.GetManifestResourceString("Telerik.Security.Authentication.IdentityProviders.IdentityProvidersTemplate.htm");
            string content = GetHtmlMessage(identityProviders);

            HttpResponse response = context.Response;
            response.ContentType = "text/html";
            response.Write(template.Arrange(content));
        }

        protected virtual string GetHtmlMessage(IEnumerable<IdentityProviderInfo> identityProviders)
        {
            // Builds one list item per provider, each holding a definition list of the display
            // name and the three URLs. The Name field is not shown.
            var sb = new StringBuilder();
            sb.AppendLine("<ul>");
            foreach (IdentityProviderInfo info in identityProviders)
            {
                // begin item
                sb.AppendLine("\t<li>")
                    .AppendLine("\t\t<dl>")
                    .AppendLine("\t\t\t<dt>Name:</dt>")
                    .Append("\t\t\t\t<dd>").Append(info.DisplayName).AppendLine("</dd>")
                    .AppendLine("\t\t\t<dt>Log-in URL:</dt>")
                    .Append("\t\t\t\t<dd>").Append(info.LoginUrl).AppendLine("</dd>")
                    .AppendLine("\t\t\t<dt>Log-out URL:</dt>")
                    .Append("\t\t\t\t<dd>").Append(info.LogoutUrl).AppendLine("</dd>")
                    .AppendLine("\t\t\t<dt>Image URL:</dt>")
                    .Append("\t\t\t\t<dd>").Append(info.ImageUrl).AppendLine("</dd>")
                    .AppendLine("\t\t</dl>")
                    .AppendLine("\t</li>");
                // end item
            }
            sb.AppendLine("</ul>");

            return sb.ToString();
        }

        protected virtual void SendAtom(HttpContext context, IEnumerable<IdentityProviderInfo> identityProviders)
        {
            HttpResponse response = context.Response;
            response.ContentType = "application/atom+xml";
            response.Write(GetAtomMessage(identityProviders));
        }

        protected virtual string GetAtomMessage(IEnumerable<IdentityProviderInfo> identityProviders)
        {
            // The timestamp is taken once per call and reused for the feed's updated element and
            // for every entry's updated element.
            string updated = XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>")
                .AppendLine("<feed xmlns=\"http://www.w3.org/2005/Atom\">")
                .AppendLine("\t<id>urn:identity-providers</id>")
                .AppendLine("\t<title>Identity providers</title>")
                .Append("\t<updated>").Append(updated).AppendLine("</updated>");

            foreach (IdentityProviderInfo info in identityProviders)
            {
                sb.AppendLine("\t<entry>")
                    .Append("\t\t<id>urn:identity-providers:").Append(SecurityElement.Escape(info.Name)).AppendLine("</id>")
                    .Append("\t\t<title>").Append(SecurityElement.Escape(info.DisplayName)).AppendLine("</title>")
                    .Append("\t\t<summary>").Append(SecurityElement.Escape(info.Name)).AppendLine("</summary>")
                    .Append("\t\t<updated>").Append(updated).AppendLine("</updated>");
                // The login URL becomes the alternate link, the logout URL the related link and
                // the image URL the enclosure link. AppendAtomLink writes nothing for an empty or
                // null URL.
                AppendAtomLink(sb, "alternate", info.LoginUrl);
                AppendAtomLink(sb, "related", info.LogoutUrl);
                AppendAtomLink(sb, "enclosure", info.ImageUrl);
                sb.AppendLine("\t</entry>");
            }
            sb.AppendLine("</feed>");

            return sb.ToString();
        }

        private static void AppendAtomLink(StringBuilder sb, string rel, string href)
        {
            if (!href.IsNullOrEmpty())
                sb.Append("\t\t<link rel=\"").Append(rel).Append("\" href=\"").Append(SecurityElement.Escape(href)).AppendLine("\" />");
        }

        protected virtual void ReturnError(HttpContext context, string message)
        {
            // Throwing here ends the request with status 400. SendJavaScript still returns after
            // calling this method, which covers an override that does not throw.
            throw new HttpException(400, message);
        }

        protected override SecurityTokenRequestMessage GetRequestMessage(HttpContext context)
        {
            // No request message is built, because ProcessGetRequest reads the query string
            // directly.
            return null;
        }

        protected override bool ValidateRequest(HttpContext context, SecurityTokenRequestMessage msg)
        {
            // Every request passes here, and client_id is checked in ProcessGetRequest instead.
            return true;
        }
    }
}
