// Stand-in for WIF 3.5's Microsoft.IdentityModel.Protocols.WSFederation.WSFederationMessage: only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Microsoft.IdentityModel.Protocols.WSFederation
{
    /// <summary>
    /// A message sent as query string parameters to a base URL; the action is the "wa" parameter.
    /// </summary>
    public abstract class WSFederationMessage
    {
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        protected WSFederationMessage(Uri baseUrl, string action)
        {
            if (baseUrl == null)
            {
                throw new ArgumentNullException("baseUrl");
            }

            this.BaseUri = baseUrl;
            this.SetParameter("wa", action);
        }

        public Uri BaseUri { get; private set; }

        public IDictionary<string, string> Parameters
        {
            get { return this.parameters; }
        }

        /// <summary>
        /// The parameter's value, or null when it is absent.
        /// </summary>
        public string GetParameter(string parameter)
        {
            string value;
            return this.parameters.TryGetValue(parameter, out value) ? value : null;
        }

        public void SetParameter(string parameter, string value)
        {
            this.parameters[parameter] = value;
        }

        /// <summary>
        /// Sets a parameter whose value must be an absolute URI.
        /// </summary>
        public void SetUriParameter(string parameter, string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                throw new ArgumentException("The value of parameter \"" + parameter + "\" must be an absolute URI.", "value");
            }

            this.SetParameter(parameter, value);
        }

        public void RemoveParameter(string parameter)
        {
            this.parameters.Remove(parameter);
        }

        /// <summary>
        /// Checks the message before it is written; nothing to check here.
        /// </summary>
        public virtual void Validate()
        {
        }

        /// <summary>
        /// The base URL followed by "?" and the URL-encoded parameters.
        /// </summary>
        public virtual string WriteQueryString()
        {
            if (this.parameters.Count == 0)
            {
                return this.BaseUri.AbsoluteUri;
            }

            var pairs = this.parameters.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value));
            return this.BaseUri.AbsoluteUri + "?" + string.Join("&", pairs);
        }

        public abstract void Write(TextWriter writer);
    }
}
