// Stand-in for Enterprise Library Caching: only the members this project calls.
using System.Collections.Generic;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>
    /// Collects what a configuration callback sets up; whoever runs the callback creates the
    /// cache managers named here.
    /// </summary>
    public class ConfigurationSourceBuilder
    {
        public ConfigurationSourceBuilder()
        {
            this.CacheManagerNames = new List<string>();
        }

        public IList<string> CacheManagerNames { get; private set; }

        /// <summary>The cache manager marked with UseAsDefaultCache, or null.</summary>
        public string DefaultCacheManagerName { get; set; }
    }
}
