using System;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.Unity;

namespace Telerik.Platform.Core
{
    /// <summary>
    /// The application's dependency container (one per AppDomain) and shortcuts to it.
    /// </summary>
    public static class Sys
    {
        private static readonly IUnityContainer container = new UnityContainer();

        public static IUnityContainer Container
        {
            get { return container; }
        }

        public static T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public static T Resolve<T>(string name)
        {
            return container.Resolve<T>(name);
        }

        public static bool IsTypeRegistered<T>(string name)
        {
            return container.IsRegistered<T>(name);
        }

        /// <summary>The cache manager registered under this name by ConfigureContainer.</summary>
        public static ICacheManager GetCacheManager(string name)
        {
            return container.Resolve<ICacheManager>(name);
        }

        /// <summary>
        /// Runs the configuration callback and registers each cache manager it set up under its
        /// name (the one marked as default also without a name).
        /// </summary>
        public static void ConfigureContainer(string name, Action<ConfigurationSourceBuilder> configure)
        {
            var builder = new ConfigurationSourceBuilder();
            configure(builder);
            foreach (var cacheName in builder.CacheManagerNames)
            {
                var cacheManager = new CacheManager(cacheName);
                container.RegisterInstance<ICacheManager>(cacheName, cacheManager);
                if (cacheName == builder.DefaultCacheManagerName)
                    container.RegisterInstance<ICacheManager>(cacheManager);
            }
        }
    }
}
