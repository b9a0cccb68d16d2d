/*
 * Abstract ObjectCache base that, on first touch of the type, registers each configured caching
 * profile in the Unity container under the profile's name. Calling the empty Initialize method
 * triggers the static constructor, so registration happens before callers resolve caches.
 */
using System.Runtime.Caching;
using System;
using Microsoft.Practices.Unity;
using Telerik.Platform.Caching.Configuration;
using Telerik.Platform.Core;

namespace Telerik.Platform.Caching
{
    /// <summary>
    /// The base cache provider
    /// </summary>
    public abstract class CacheManager : ObjectCache
    {
        protected readonly CachingProfileElement configuration;

        #region Static Constructor

        static CacheManager()
        {
            #region Register all objectStoreProviders

            CachingConfig cachingConfig = Config.Get<CachingConfig>();

            foreach (CachingProfileElement profile in cachingConfig.CachingProfiles)
            {
                // When the name is already registered for ObjectCache, the profile is skipped, so
                // an earlier registration stays in place.
                if (!Sys.IsTypeRegistered<ObjectCache>(profile.Name))
                {
                    if (!typeof(CacheManager).IsAssignableFrom(profile.Type))
                        throw new System.Configuration.ConfigurationErrorsException("The cachingProfile.type should be a Type that derives from Telerik.Platform.Caching.CacheManager");

                    // ContainerControlledLifetimeManager makes each named cache one shared
                    // instance, and InjectionConstructor hands the profile element to the derived
                    // type's constructor.
                    Sys.Container.RegisterType(typeof(ObjectCache), profile.Type, profile.Name, new ContainerControlledLifetimeManager(),
                        new InjectionConstructor(profile));
                }
            }

            #endregion
        }

        public static void Initialize()
        {
            // call empty method to initialize type and provoke the static constructor
        }

        #endregion

        #region Constructor

        public CacheManager(CachingProfileElement configuration)
        {
            this.configuration = configuration;
        }

        #endregion

    }
}
