// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SecurityTokenHandler: only the members this project calls.
using System;
using System.IdentityModel.Tokens;
using System.Xml;
using Microsoft.IdentityModel.Claims;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// Reads, creates and validates the tokens of one token type. A handler that does not support
    /// an operation leaves it as is: reading answers false, the others throw.
    /// </summary>
    public abstract class SecurityTokenHandler
    {
        public SecurityTokenHandlerConfiguration Configuration { get; set; }

        public abstract Type TokenType { get; }

        public abstract string[] GetTokenTypeIdentifiers();

        public virtual bool CanReadToken(XmlReader reader)
        {
            return false;
        }

        public virtual SecurityToken ReadToken(XmlReader reader)
        {
            throw new NotSupportedException(this.GetType().Name + " does not read tokens from XML.");
        }

        public virtual SecurityToken CreateToken(SecurityTokenDescriptor tokenDescriptor)
        {
            throw new NotSupportedException(this.GetType().Name + " does not create tokens.");
        }

        public virtual ClaimsIdentityCollection ValidateToken(SecurityToken token)
        {
            throw new NotSupportedException(this.GetType().Name + " does not validate tokens.");
        }
    }
}
