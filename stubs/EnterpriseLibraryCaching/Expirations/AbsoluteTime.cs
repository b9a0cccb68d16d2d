// Stand-in for Enterprise Library Caching: only the members this project calls.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    /// <summary>Expires an item at a fixed point in time.</summary>
    public class AbsoluteTime : ICacheItemExpiration
    {
        public AbsoluteTime(TimeSpan timeFromNow)
        {
            this.ExpirationTime = new DateTimeOffset(DateTime.UtcNow + timeFromNow);
        }

        public DateTimeOffset ExpirationTime { get; private set; }
    }
}
