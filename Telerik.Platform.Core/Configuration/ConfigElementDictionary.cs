using System;
using System.Collections.Generic;

namespace Telerik.Configuration
{
    /// <summary>
    /// The items of a configuration collection by the value of their IsKey property; string keys
    /// ignore case.
    /// </summary>
    public class ConfigElementDictionary<TKey, T> : Dictionary<TKey, T>, IConfigElementCollection where T : ConfigElement
    {
        private static readonly string keyName = ConfigElement.GetKeyName(typeof(T));

        public ConfigElementDictionary()
            : base(typeof(TKey) == typeof(string) ? (IEqualityComparer<TKey>)StringComparer.OrdinalIgnoreCase : null)
        {
        }

        void IConfigElementCollection.Add(ConfigElement item)
        {
            this.Add((TKey)item[keyName], (T)item);
        }

        IEnumerable<ConfigElement> IConfigElementCollection.Items
        {
            get { return this.Values; }
        }
    }
}
