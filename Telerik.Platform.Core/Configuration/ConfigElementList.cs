using System.Collections.Generic;

namespace Telerik.Configuration
{
    /// <summary>The items of a configuration collection, in file order.</summary>
    public class ConfigElementList<T> : List<T>, IConfigElementCollection where T : ConfigElement
    {
        void IConfigElementCollection.Add(ConfigElement item)
        {
            this.Add((T)item);
        }

        IEnumerable<ConfigElement> IConfigElementCollection.Items
        {
            get { return this; }
        }
    }

    /// <summary>What loading and saving need of a collection property.</summary>
    internal interface IConfigElementCollection
    {
        void Add(ConfigElement item);

        IEnumerable<ConfigElement> Items { get; }
    }
}
