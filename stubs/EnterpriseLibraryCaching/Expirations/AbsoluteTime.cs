// Stand-in for Enterprise Library Caching: only the members this project calls.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    /// <summary>Expires an item at a fixed point in time.</summary>
    public class AbsoluteTime : ICacheItemExpiration
    {
        public AbsoluteTime(DateTime absoluteTime)
        {
            this.ExpirationTime = new DateTimeOffset(absoluteTime);
        }

        public AbsoluteTime(TimeSpan timeFromNow)
            : this(DateTime.UtcNow + timeFromNow)
        {
        }

        public DateTimeOffset ExpirationTime { get; private set; }
    }
}
