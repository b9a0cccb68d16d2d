/*
 * Builds OAuth WRAP sign-in request URLs on top of the WS-Federation message type. Parameters live
 * in the base message's parameter set, and GetRequestUrl serializes them through Write, which
 * validates first and then writes the base URL with the query string. The constructor and the
 * property setters use the same parameter names, so a value set either way appears once. Empty
 * values are never stored, so unset parameters are left out rather than sent empty.
 */
namespace Telerik.Security.Authentication
{
    using System;
    using System.Globalization;
    using System.IO;
    using Microsoft.IdentityModel.Protocols.WSFederation;
    using System.Security;
    using System.Security.Permissions;
    using System.Text;
    using System.Diagnostics.CodeAnalysis;
    using System.IdentityModel;
    using System.IdentityModel.Selectors;
    using System.IdentityModel.Tokens;
    using System.Linq;

    using System.Xml.XPath;

    using Telerik.Platform.Core;

    /// <summary>
    /// Base class for WRAP messages initiated by RP. Currently ONLY SignIn requests implemented.
    /// </summary>
    public class WrapSignInRequestMessage : WSFederationMessage
    {
        //SignIn
        public WrapSignInRequestMessage(Uri baseUrl, string clientId, string callback, string state = null, string scope = null) 
            : base(baseUrl, "OAuthWRAPv0.9")
        {
            // The base constructor records the action as the wa parameter. Removing it keeps that
            // WS-Federation action out of the URL, which then holds only the wrap_ parameters set
            // below.
            this.RemoveParameter("wa");

            if (!clientId.IsNullOrEmpty())
                this.SetParameter("wrap_client_id", clientId);

            if (!callback.IsNullOrEmpty())
                this.SetUriParameter("wrap_callback", callback);

            if (!state.IsNullOrEmpty())
                this.SetParameter("wrap_client_state", state);

            if (!scope.IsNullOrEmpty())
                base.SetParameter("wrap_scope", scope);
        }

        /// <summary>
        /// Gets or sets the OAuth client_id, which was assigned by the authorization server to client (RP).
        /// </summary>
        public string ClientId
        {
            // Returns the stored value, or null when the parameter is absent. Setting null or
            // empty removes the parameter, so the next read sees it as absent.
            get { return this.GetParameter("wrap_client_id"); }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    this.RemoveParameter("wrap_client_id");
                }
                else
                {
                    this.SetParameter("wrap_client_id", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the pre-registered OAuth callback URL, which was used by authorizarion server for redirect. This parameter is mandatory
        /// </summary>
        public string Callback
        {
            get { return this.GetParameter("wrap_callback"); }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    this.RemoveParameter("wrap_callback");
                }
                else
                {
                    this.SetParameter("wrap_callback", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the state information the couser need to preserve in the transaction.
        /// This parameter is optional
        /// </summary>
        public string State
        {
            get { return this.GetParameter("wrap_client_state"); }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    this.RemoveParameter("wrap_client_state");
                }
                else
                {
                    this.SetParameter("wrap_client_state", value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the requested OAuth scope of access. Represents permissions that Client asks from the user. Optional.
        /// </summary>
        public string Scope
        {
            // For example, setting Scope to "" after constructing with a scope removes wrap_scope,
            // so the written URL no longer contains it.
            get { return this.GetParameter("wrap_scope"); }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    this.RemoveParameter("wrap_scope");
                }
                else
                {
                    this.SetParameter("wrap_scope", value);
                }
            }
        }

        /// <summary>
        /// Gets the signin request.
        /// </summary>
        /// <returns>
        /// The encoded signin request.
        /// </returns>
        public string GetRequestUrl()
        {
            // The StringWriter appends into this builder, so once Write returns, the builder holds
            // the full URL. The 128 is only a starting capacity and grows as needed, and the
            // invariant culture keeps the output independent of the server's locale.
            StringBuilder request = new StringBuilder(128);
            using (StringWriter sw = new StringWriter(request, CultureInfo.InvariantCulture))
            {
                this.Write(sw);
                return request.ToString();
            }
        }

        /// <summary>
        /// Serializes a message into a writer.  Construction of the URL is then left to the caller
        /// </summary>
        /// <param name="writer">
        /// The output value to which to serialize.
        /// </param>
        public override void Write(TextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Validate runs before anything is written, so a message the base class rejects throws
            // without leaving a partial URL in the writer.
            this.Validate();
            writer.Write(this.WriteQueryString());
        }

    }
}
