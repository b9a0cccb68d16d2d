/*
 * Describes one identity provider as a configuration element. Every property reads and writes the
 * base ConfigElement indexer under its attribute name, so the attribute string and the property
 * must stay in step. Name is the required key. In ClaimsManager.RegisterIdentityProviders it
 * becomes the lowercased container key, the last URL segment of the provider's handler and an
 * anchored alternative in the ProviderName route regex. IdentityProviderHandler supplies the
 * concrete handler type registered there.
 */
using System;
using System.Configuration;
using System.Collections.Specialized;
using System.Web;
using System.ComponentModel;


namespace Telerik.Security.Configuration {
  using Telerik.Configuration;
  using Telerik.Platform.Core.Converters;
  using Telerik.Platform.Core;

  public class IdentityProviderElement: ConfigElement {
    public IdentityProviderElement(ConfigElement parent): base(parent) {
    }

    /// <summary>
    /// Required key. Because it is placed into the route regex without escaping, regex
    /// metacharacters in a name change which paths match.
    /// </summary>
    [ConfigurationProperty("name", DefaultValue="", IsRequired=true, IsKey=true)]
    public virtual String Name {
      get {
        return (String)this["name"];
      }
      set {
        this["name"] = value;
      }
    }

    [ConfigurationProperty("displayName", DefaultValue="")]
    public virtual String DisplayName {
      get {
        return (String)this["displayName"];
      }
      set {
        this["displayName"] = value;
      }
    }

    [ConfigurationProperty("clientId", DefaultValue="")]
    public virtual String ClientId {
      get {
        return (String)this["clientId"];
      }
      set {
        this["clientId"] = value;
      }
    }

    [ConfigurationProperty("clientSecret", DefaultValue="")]
    public virtual String ClientSecret {
      get {
        return (String)this["clientSecret"];
      }
      set {
        this["clientSecret"] = value;
      }
    }

    [ConfigurationProperty("scope", DefaultValue="")]
    public virtual String Scope {
      get {
        return (String)this["scope"];
      }
      set {
        this["scope"] = value;
      }
    }

    /// <summary>
    /// StringTypeConverter turns the attribute string into a Type. With no default value, an
    /// element without this attribute fails validation.
    /// </summary>
    [ConfigurationProperty("identityProviderHandler", IsRequired=true)]
    [TypeConverter(typeof(StringTypeConverter))]
    public virtual Type IdentityProviderHandler {
      get {
        return (Type)this["identityProviderHandler"];
      }
      set {
        this["identityProviderHandler"] = value;
      }
    }

    [ConfigurationProperty("loginUrl", DefaultValue="", IsRequired=true)]
    public virtual String LoginUrl {
      get {
        return (String)this["loginUrl"];
      }
      set {
        this["loginUrl"] = value;
      }
    }

    [ConfigurationProperty("logoutUrl", DefaultValue="")]
    public virtual String LogoutUrl {
      get {
        return (String)this["logoutUrl"];
      }
      set {
        this["logoutUrl"] = value;
      }
    }

    [ConfigurationProperty("imageUrl", DefaultValue="")]
    public virtual String ImageUrl {
      get {
        return (String)this["imageUrl"];
      }
      set {
        this["imageUrl"] = value;
      }
    }
    
    /// <summary>
    /// Not virtual and without a default; the stored value is cast directly to NameValueCollection.
    /// </summary>
    [ConfigurationProperty("parameters")]
    public NameValueCollection Parameters {
      get {
        return (NameValueCollection)this["parameters"];
      }
      set {
        this["parameters"] = value;
      }
    }
  }
}
