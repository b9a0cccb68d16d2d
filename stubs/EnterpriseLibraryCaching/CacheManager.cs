// Stand-in for Enterprise Library Caching: only the members this project calls.
using System.Runtime.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    /// <summary>
    /// A named in-memory cache: the items live in a MemoryCache of that name, which drops
    /// expired items itself.
    /// </summary>
    public class CacheManager : ICacheManager
    {
        private readonly MemoryCache cache;

        public CacheManager(string name)
        {
            this.cache = new MemoryCache(name);
        }

        public void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations)
        {
            var policy = new CacheItemPolicy();
            if (scavengingPriority == CacheItemPriority.NotRemovable)
                policy.Priority = System.Runtime.Caching.CacheItemPriority.NotRemovable;
            foreach (var expiration in expirations)
            {
                var absolute = expiration as AbsoluteTime;
                if (absolute != null && absolute.ExpirationTime < policy.AbsoluteExpiration)
                    policy.AbsoluteExpiration = absolute.ExpirationTime;
            }
            this.cache.Set(key, value, policy);
        }

        public bool Contains(string key)
        {
            return this.cache.Contains(key);
        }

        public void Remove(string key)
        {
            this.cache.Remove(key);
        }

        public object this[string key]
        {
            get { return this.cache.Get(key); }
        }
    }
}
