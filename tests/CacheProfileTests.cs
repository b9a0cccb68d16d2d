/*
 * Tests that CacheManager.Initialize turns each caching profile into a cache that Sys.Resolve
 * returns by the profile's name, and that it refuses a profile whose type is not a CacheManager.
 * ProfileCache is the profile type these tests use. It keeps the profile element it was built from
 * and forwards each ObjectCache member to a MemoryCache of its own, so every registered profile
 * has separate storage. The refusal is checked in a separate AppDomain whose application folder
 * holds only the bad profile, so the current domain's registrations are untouched.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Caching;
using Telerik.Platform.Caching;
using Telerik.Platform.Caching.Configuration;
using Telerik.Platform.Core;
using Xunit;

/// <summary>The cache a profile in App_Data/Configuration/CachingConfig.config names.</summary>
public class ProfileCache : CacheManager
{
    /// <summary>
    /// Each ProfileCache instance gets its own MemoryCache, so an entry set in one profile's cache
    /// is not visible in another's, which the first test checks with Contains.
    /// </summary>
    private readonly MemoryCache store = new MemoryCache("profile");

    /// <summary>
    /// The profile element goes to the base constructor, and Profile and Name read it back from the
    /// inherited configuration field.
    /// </summary>
    public ProfileCache(CachingProfileElement configuration) : base(configuration) { }

    /// <summary>
    /// Exposes the whole profile element so tests can read its Parameters, such as the size values.
    /// </summary>
    public CachingProfileElement Profile => configuration;
    public override string Name => configuration.Name;
    public override DefaultCacheCapabilities DefaultCacheCapabilities => store.DefaultCacheCapabilities;
    /// <summary>
    /// The indexer and every member below forward unchanged to the MemoryCache, region arguments
    /// included; MemoryCache itself does not support a non-null region name.
    /// </summary>
    public override object this[string key] { get => store[key]; set => store[key] = value; }
    public override CacheEntryChangeMonitor CreateCacheEntryChangeMonitor(IEnumerable<string> keys, string regionName = null) => store.CreateCacheEntryChangeMonitor(keys, regionName);
    /// <summary>
    /// GetEnumerator is protected in ObjectCache, so the store is cast to its public IEnumerable of
    /// pairs to reach MemoryCache's own enumerator.
    /// </summary>
    protected override IEnumerator<KeyValuePair<string, object>> GetEnumerator() => ((IEnumerable<KeyValuePair<string, object>>)store).GetEnumerator();
    public override bool Contains(string key, string regionName = null) => store.Contains(key, regionName);
    public override object AddOrGetExisting(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null) => store.AddOrGetExisting(key, value, absoluteExpiration, regionName);
    public override CacheItem AddOrGetExisting(CacheItem value, CacheItemPolicy policy) => store.AddOrGetExisting(value, policy);
    public override object AddOrGetExisting(string key, object value, CacheItemPolicy policy, string regionName = null) => store.AddOrGetExisting(key, value, policy, regionName);
    public override object Get(string key, string regionName = null) => store.Get(key, regionName);
    public override CacheItem GetCacheItem(string key, string regionName = null) => store.GetCacheItem(key, regionName);
    public override void Set(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null) => store.Set(key, value, absoluteExpiration, regionName);
    public override void Set(CacheItem item, CacheItemPolicy policy) => store.Set(item, policy);
    public override void Set(string key, object value, CacheItemPolicy policy, string regionName = null) => store.Set(key, value, policy, regionName);
    public override IDictionary<string, object> GetValues(IEnumerable<string> keys, string regionName = null) => store.GetValues(keys, regionName);
    public override object Remove(string key, string regionName = null) => store.Remove(key, regionName);
    public override long GetCount(string regionName = null) => store.GetCount(regionName);
}

public class CacheProfileTests
{
    [Fact]
    public void EachProfileIsRegisteredAsItsNamedCacheWithItsSettings()
    {
        // Initialize must run first, since it is what registers one cache per profile under the
        // profile's name for the Resolve calls below.
        CacheManager.Initialize();

        // Assert.IsType checks the exact type, so each name must resolve to the ProfileCache built
        // for that profile and not to some other ObjectCache.
        var sessions = Assert.IsType<ProfileCache>(Sys.Resolve<ObjectCache>("sessions"));
        var pages = Assert.IsType<ProfileCache>(Sys.Resolve<ObjectCache>("pages"));
        Assert.Equal("sessions", sessions.Name);
        // Parameters hold the attribute values as written, so the sizes are compared as the
        // strings 10 and 99.
        Assert.Equal("10", sessions.Profile.Parameters["size"]);
        Assert.Equal("99", pages.Profile.Parameters["size"]);

        // Setting through this instance and reading 42 back through a fresh Resolve shows the
        // registry hands out the same cache; the pages check shows two profiles share no entries.
        sessions.Set("user", 42, ObjectCache.InfiniteAbsoluteExpiration);
        Assert.Equal(42, Sys.Resolve<ObjectCache>("sessions")["user"]);
        Assert.False(pages.Contains("user"));
    }

    [Fact]
    public void ProfileTypeNotDerivedFromCacheManagerIsRefused()
    {
        // The static constructor runs once per AppDomain: run it in a new one whose
        // application folder holds a profile naming System.Object.
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The new domain's ApplicationBase is this folder, so the configuration is read from its
        // App_Data/Configuration, and the test assemblies are copied in so their types can load
        // there.
        Directory.CreateDirectory(Path.Combine(root, "App_Data", "Configuration"));
        foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            File.Copy(dll, Path.Combine(root, Path.GetFileName(dll)));
        // One profile whose type is System.Object, which does not derive from CacheManager.
        File.WriteAllText(Path.Combine(root, "App_Data", "Configuration", "CachingConfig.config"),
            "<cachingConfig><cachingProfiles><cachingProfile name='bad' type='System.Object' /></cachingProfiles></cachingConfig>");
        var domain = AppDomain.CreateDomain("refusal", null, new AppDomainSetup { ApplicationBase = root });
        try
        {
            // An exception thrown in a static constructor surfaces wrapped in
            // TypeInitializationException; the inner exception shows the refusal came as a
            // configuration error.
            var ex = Assert.Throws<TypeInitializationException>(() => domain.DoCallBack(CacheManager.Initialize));
            Assert.IsType<ConfigurationErrorsException>(ex.InnerException);
        }
        finally
        {
            // Unload comes before Delete so the domain no longer holds the copied assemblies open
            // when the folder is removed.
            AppDomain.Unload(domain);
            Directory.Delete(root, true);
        }
    }
}
