/*
 * Configuration section exposing the list of caching profiles that CacheManager's static
 * constructor iterates. In XML, each entry is a cachingProfile element inside cachingProfiles.
 */
using System.Configuration;
using Telerik.Configuration;
using Telerik.Platform.Core;

namespace Telerik.Platform.Caching.Configuration
{
    public class CachingConfig : ConfigSection
    {
        [ConfigurationProperty("cachingProfiles")]
        [ConfigurationCollection(typeof(CachingProfileElement),
            AddItemName = "cachingProfile")]
        public virtual ConfigElementList<CachingProfileElement> CachingProfiles
        {
            get
            {
                return (ConfigElementList<CachingProfileElement>)this["cachingProfiles"];
            }
        }
    }
}
