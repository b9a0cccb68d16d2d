/*
 * Configuration element with a required "uri" property that is also its key, so collections of
 * these elements are keyed by URI.
 */
using System;
using System.Configuration;
using Telerik.Configuration;

namespace Telerik.Security.Configuration {

    public class UriElement : ConfigElement {

        public UriElement(ConfigElement config) : base(config) { }
        
        [ConfigurationProperty("uri", IsRequired = true, IsKey = true)]
        public virtual Uri Uri { get { return (Uri)this["uri"]; } set { this["uri"] = value; } }
    }
}
