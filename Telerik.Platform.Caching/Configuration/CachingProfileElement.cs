/*
 * Configuration entry for one named cache: Name becomes the container registration key, Type is
 * the CacheManager subclass to build, and Parameters carries settings for its constructor. Each
 * property reads and writes the base element's storage by attribute key.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Telerik.Platform.Core.Converters;
using System.Collections.Specialized;

namespace Telerik.Platform.Caching.Configuration
{
    public class CachingProfileElement : ConfigElement
    {
        public CachingProfileElement(ConfigElement parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Both name and type are required, so a profile missing either one fails when the
        /// configuration is loaded.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true)]
        public virtual string Name
        {
            get
            {
                return (string)this["name"];
            }
            set
            {
                this["name"] = value;
            }
        }

        /// <summary>
        /// The attribute text goes through StringTypeConverter to become a Type, because the getter
        /// casts the stored value to Type.
        /// </summary>
        [TypeConverterAttribute(typeof(StringTypeConverter))] // from Telerik.Platform.Core.Converters namespace
        [ConfigurationProperty("type", IsRequired = true)]
        public virtual Type Type
        {
            get
            {
                return (Type)this["type"];
            }
            set
            {
                this["type"] = value;
            }
        }

        /// <summary>
        /// Use for passing settings to the CacheManager's constructor
        /// </summary>
        [ConfigurationProperty("parameters")]
        public NameValueCollection Parameters
        {
            get
            {
                return (NameValueCollection)this["parameters"];
            }
            set
            {
                this["parameters"] = value;
            }
        }
    }
}
