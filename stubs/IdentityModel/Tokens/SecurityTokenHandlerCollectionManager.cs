// Stand-in for WIF 3.5's Microsoft.IdentityModel.Tokens.SecurityTokenHandlerCollectionManager: only the members this project calls.
using System.Collections.Generic;

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// Named token handler collections; the service's own collection has the empty name.
    /// </summary>
    public class SecurityTokenHandlerCollectionManager
    {
        private readonly Dictionary<string, SecurityTokenHandlerCollection> collections = new Dictionary<string, SecurityTokenHandlerCollection>();

        public SecurityTokenHandlerCollection this[string usage]
        {
            get { return this.collections[usage]; }
            set { this.collections[usage] = value; }
        }
    }
}
