// Stand-in for Enterprise Library Caching: only the members this project calls.
namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    public interface ICacheManager
    {
        void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations);

        bool Contains(string key);

        void Remove(string key);

        /// <summary>The cached value, or null when the key is missing or expired.</summary>
        object this[string key] { get; }
    }

    public enum CacheItemPriority
    {
        Normal,
        NotRemovable
    }

    /// <summary>Callers pass null: no refresh action is run.</summary>
    public interface ICacheItemRefreshAction
    {
    }

    public interface ICacheItemExpiration
    {
    }
}
