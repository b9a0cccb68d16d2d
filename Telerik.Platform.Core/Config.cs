using System;
using System.Collections.Concurrent;
using Telerik.Configuration;

namespace Telerik.Platform.Core
{
    /// <summary>
    /// Gives the configuration sections, each loaded once per AppDomain (ConfigManager.SaveSection
    /// replaces the loaded one).
    /// </summary>
    public static class Config
    {
        internal static readonly ConcurrentDictionary<Type, ConfigSection> Sections = new ConcurrentDictionary<Type, ConfigSection>();

        public static T Get<T>() where T : ConfigSection, new()
        {
            return (T)Sections.GetOrAdd(typeof(T), type => ConfigManager.GetManager().GetSection<T>());
        }
    }
}
