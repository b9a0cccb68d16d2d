// Stand-in for Enterprise Library Caching: only the members this project calls.
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Configuration
{
    public static class CachingConfigurationExtensions
    {
        public static CacheManagerBuilder ConfigureCaching(this ConfigurationSourceBuilder builder)
        {
            return new CacheManagerBuilder(builder);
        }
    }

    /// <summary>
    /// Fluent setup of named in-memory cache managers. The polling and scavenging options are
    /// accepted and left to MemoryCache, which sweeps expired items and trims under memory
    /// pressure by itself.
    /// </summary>
    public class CacheManagerBuilder
    {
        private readonly ConfigurationSourceBuilder builder;
        private string name;

        public CacheManagerBuilder(ConfigurationSourceBuilder builder)
        {
            this.builder = builder;
        }

        public CacheManagerBuilder ForCacheManagerNamed(string cacheManagerName)
        {
            this.name = cacheManagerName;
            this.builder.CacheManagerNames.Add(cacheManagerName);
            return this;
        }

        public CacheManagerBuilder WithOptions
        {
            get { return this; }
        }

        public CacheManagerBuilder PollWhetherItemsAreExpiredIntervalSeconds(int seconds)
        {
            return this;
        }

        public CacheManagerBuilder StartScavengingAfterItemCount(int count)
        {
            return this;
        }

        public CacheManagerBuilder WhenScavengingRemoveItemCount(int count)
        {
            return this;
        }

        public CacheManagerBuilder UseAsDefaultCache()
        {
            this.builder.DefaultCacheManagerName = this.name;
            return this;
        }

        public CacheManagerBuilder StoreInMemory()
        {
            return this;
        }
    }
}
