// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SecurityTokenHandlerCollection: only the members this project calls.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Xml;
using Microsoft.IdentityModel.Claims;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// The token handlers of a service, at most one per token type; each handler added gets the
    /// collection's configuration.
    /// </summary>
    public class SecurityTokenHandlerCollection
    {
        private readonly List<SecurityTokenHandler> handlers = new List<SecurityTokenHandler>();

        public SecurityTokenHandlerCollection(SecurityTokenHandlerConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public SecurityTokenHandlerConfiguration Configuration { get; private set; }

        /// <summary>
        /// The handler that has the given token type identifier, or null.
        /// </summary>
        public SecurityTokenHandler this[string tokenTypeIdentifier]
        {
            get { return this.handlers.FirstOrDefault(h => h.GetTokenTypeIdentifiers().Contains(tokenTypeIdentifier)); }
        }

        /// <summary>
        /// The handler for the given token type, or null.
        /// </summary>
        public SecurityTokenHandler this[Type tokenType]
        {
            get { return this.handlers.FirstOrDefault(h => h.TokenType == tokenType); }
        }

        /// <summary>
        /// Adds the handler in place of the one for the same token type, if any.
        /// </summary>
        public void AddOrReplace(SecurityTokenHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            handler.Configuration = this.Configuration;
            var index = this.handlers.FindIndex(h => h.TokenType == handler.TokenType);
            if (index == -1)
            {
                this.handlers.Add(handler);
            }
            else
            {
                this.handlers[index] = handler;
            }
        }

        public bool CanReadToken(XmlReader reader)
        {
            return this.handlers.Any(h => h.CanReadToken(reader));
        }

        /// <summary>
        /// Reads the token with the first handler that can read it.
        /// </summary>
        public SecurityToken ReadToken(XmlReader reader)
        {
            var handler = this.handlers.FirstOrDefault(h => h.CanReadToken(reader));
            if (handler == null)
            {
                throw new InvalidOperationException("No security token handler can read the token.");
            }

            return handler.ReadToken(reader);
        }

        /// <summary>
        /// Validates the token with the handler for its type.
        /// </summary>
        public ClaimsIdentityCollection ValidateToken(SecurityToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            var handler = this[token.GetType()];
            if (handler == null)
            {
                throw new InvalidOperationException("No security token handler is configured for " + token.GetType().FullName + ".");
            }

            return handler.ValidateToken(token);
        }
    }
}
