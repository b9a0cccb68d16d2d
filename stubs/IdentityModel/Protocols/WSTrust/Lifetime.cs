// Stand-in for WIF 3.5's Microsoft.IdentityModel.Protocols.WSTrust.Lifetime: only the members this project calls.
using System;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    /// <summary>
    /// When a token starts and stops being valid (UTC).
    /// </summary>
    public class Lifetime
    {
        public Lifetime(DateTime created, DateTime expires)
        {
            this.Created = created;
            this.Expires = expires;
        }

        public DateTime Created { get; private set; }

        public DateTime Expires { get; private set; }
    }
}
