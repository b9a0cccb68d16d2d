/*
 * Maps properties that carry a ConfigurationPropertyAttribute onto XML: scalars become attributes,
 * while nested elements, collections and NameValueCollections become child elements. Property
 * metadata is read once per type through TypeDescriptor and cached. Load stores attribute text as
 * it stands, and the indexer converts it on first read and creates missing containers. ToXml
 * writes only what the values dictionary holds, so unread defaults are left out, while any
 * container that was ever read is written, even when empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;

namespace Telerik.Configuration
{
    /// <summary>
    /// A configuration element whose properties are described by [ConfigurationProperty]
    /// attributes. Scalar values are XML attributes; nested elements, collections and
    /// NameValueCollections are child elements, created empty on first read when absent.
    /// </summary>
    public class ConfigElement
    {
        /// <summary>
        /// Keyed by the concrete element type, so every instance of that type shares one property
        /// map.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Dictionary<string, ConfigProperty>> propertiesByType =
            new ConcurrentDictionary<Type, Dictionary<string, ConfigProperty>>();

        // Holds values that were set, containers that were created, and the text of attributes
        // read from the file (turned into the property type on first read).
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public ConfigElement(ConfigElement parent)
        {
        }

        public object this[string name]
        {
            get
            {
                // Properties are looked up by their attribute name, not the CLR property name; an
                // unknown name throws KeyNotFoundException.
                var property = GetProperties(this.GetType())[name];
                object value;
                if (this.values.TryGetValue(name, out value))
                {
                    // Text loaded from the file is converted once and written back, so an
                    // attribute "30" on an int property is stored as 30 and later reads skip the
                    // converter; bad text throws here, on first read, not during Load.
                    if (value is string && property.Type != typeof(string))
                        this.values[name] = value = property.FromString((string)value);
                    return value;
                }
                // A missing container is created and kept, so callers can add to it and ToXml
                // later saves the change.
                if (property.IsContainer)
                    return this.values.GetOrAdd(name, key => property.CreateContainer(this));
                return property.DefaultValue;
            }
            set
            {
                // Setting null hides the property from ToXml, which skips null values, and the
                // next read returns null rather than the default.
                this.values[name] = value;
            }
        }

        internal static string GetKeyName(Type elementType)
        {
            // Single throws unless exactly one configured property of the type has IsKey set.
            return GetProperties(elementType).Values.Single(p => p.Attribute.IsKey).Name;
        }

        internal void Load(XElement xml)
        {
            foreach (var property in GetProperties(this.GetType()).Values)
            {
                if (!property.IsContainer)
                {
                    var attribute = xml.Attribute(property.Name);
                    if (attribute != null)
                        this.values[property.Name] = attribute.Value;
                    continue;
                }
                var child = xml.Element(property.Name);
                if (child == null)
                    continue;
                var value = this[property.Name];
                var element = value as ConfigElement;
                var collection = value as IConfigElementCollection;
                if (element != null)
                {
                    element.Load(child);
                }
                else if (collection != null)
                {
                    // Only children named ItemName are read, and they are appended to what the
                    // collection already holds; a ConfigElementDictionary throws on a repeated
                    // key.
                    foreach (var itemXml in child.Elements(property.ItemName))
                    {
                        // Each item is built with this element as the constructor argument, so
                        // item types need a constructor taking a ConfigElement.
                        var item = (ConfigElement)Activator.CreateInstance(property.ItemType, this);
                        item.Load(itemXml);
                        collection.Add(item);
                    }
                }
                else
                {
                    // NameValueCollection.Add appends, so a key given twice reads back
                    // comma-joined, and an add element without a key attribute lands under a null
                    // key.
                    var parameters = (NameValueCollection)value;
                    foreach (var add in child.Elements("add"))
                        parameters.Add((string)add.Attribute("key"), (string)add.Attribute("value"));
                }
            }
        }

        internal XElement ToXml(string elementName)
        {
            var xml = new XElement(elementName);
            foreach (var property in GetProperties(this.GetType()).Values)
            {
                object value;
                if (!this.values.TryGetValue(property.Name, out value) || value == null)
                    continue;
                var element = value as ConfigElement;
                var collection = value as IConfigElementCollection;
                var parameters = value as NameValueCollection;
                // Strings are written as they stand, which includes loaded text that was never
                // read; other scalars go through the property's TypeConverter in the invariant
                // culture, matching FromString on load.
                if (element != null)
                    xml.Add(element.ToXml(property.Name));
                else if (collection != null)
                    xml.Add(new XElement(property.Name, collection.Items.Select(item => item.ToXml(property.ItemName))));
                else if (parameters != null)
                    xml.Add(new XElement(property.Name, parameters.AllKeys.Select(key =>
                        new XElement("add", new XAttribute("key", key), new XAttribute("value", parameters[key] ?? "")))));
                else
                    xml.SetAttributeValue(property.Name, value as string ?? property.Descriptor.Converter.ConvertToInvariantString(value));
            }
            return xml;
        }

        private static Dictionary<string, ConfigProperty> GetProperties(Type type)
        {
            // Only properties with a ConfigurationPropertyAttribute count; two of them with the
            // same attribute name make ToDictionary throw.
            return propertiesByType.GetOrAdd(type, t => TypeDescriptor.GetProperties(t).Cast<PropertyDescriptor>()
                .Where(d => d.Attributes[typeof(ConfigurationPropertyAttribute)] != null)
                .Select(d => new ConfigProperty(d))
                .ToDictionary(p => p.Name));
        }

        private class ConfigProperty
        {
            public ConfigProperty(PropertyDescriptor descriptor)
            {
                this.Descriptor = descriptor;
                this.Attribute = (ConfigurationPropertyAttribute)descriptor.Attributes[typeof(ConfigurationPropertyAttribute)];
                var collection = (ConfigurationCollectionAttribute)descriptor.Attributes[typeof(ConfigurationCollectionAttribute)];
                // Without an AddItemName, collection items are read and written as add elements.
                this.ItemName = collection != null && !string.IsNullOrEmpty(collection.AddItemName) ? collection.AddItemName : "add";
                this.IsContainer = typeof(ConfigElement).IsAssignableFrom(this.Type)
                    || typeof(IConfigElementCollection).IsAssignableFrom(this.Type)
                    || this.Type == typeof(NameValueCollection);
            }

            public PropertyDescriptor Descriptor { get; private set; }

            public ConfigurationPropertyAttribute Attribute { get; private set; }

            public string Name
            {
                get { return this.Attribute.Name; }
            }

            public Type Type
            {
                get { return this.Descriptor.PropertyType; }
            }

            public bool IsContainer { get; private set; }

            /// <summary>The element name of a collection's items.</summary>
            public string ItemName { get; private set; }

            /// <summary>The item type of a collection: its last generic argument.</summary>
            public Type ItemType
            {
                get { return this.Type.GetGenericArguments().Last(); }
            }

            public object DefaultValue
            {
                get
                {
                    // An attribute without DefaultValue holds a bare object as a marker.
                    var value = this.Attribute.DefaultValue;
                    // No default, or the marker, gives the type's zero value, such as 0 for int or
                    // false for bool, and null for reference types.
                    if (value == null || value.GetType() == typeof(object))
                        return this.Type.IsValueType ? Activator.CreateInstance(this.Type) : null;
                    var text = value as string;
                    // A string default for a non-string property goes through the converter, so a
                    // default of "5" on an int property reads as 5.
                    return text != null && this.Type != typeof(string) ? this.FromString(text) : value;
                }
            }

            /// <summary>Converts attribute text; empty text gives null (or the type's zero value).</summary>
            public object FromString(string text)
            {
                if (text.Length == 0)
                    return this.Type.IsValueType ? Activator.CreateInstance(this.Type) : null;
                return this.Descriptor.Converter.ConvertFromInvariantString(text);
            }

            public object CreateContainer(ConfigElement owner)
            {
                // Element containers receive the owner as collection items do; collections and
                // NameValueCollection need a parameterless constructor.
                if (typeof(ConfigElement).IsAssignableFrom(this.Type))
                    return Activator.CreateInstance(this.Type, owner);
                return Activator.CreateInstance(this.Type);
            }
        }
    }
}
