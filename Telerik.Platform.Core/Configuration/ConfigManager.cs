using System.IO;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Telerik.Configuration
{
    /// <summary>
    /// Reads and writes configuration sections as XML files in the application's
    /// App_Data/Configuration folder, one file per section class: {class name}.config.
    /// </summary>
    public class ConfigManager
    {
        private static readonly ConfigManager manager = new ConfigManager();

        public static ConfigManager GetManager()
        {
            return manager;
        }

        /// <summary>Loads the section from its file, with defaults where the file says nothing.</summary>
        public T GetSection<T>() where T : ConfigSection, new()
        {
            var section = new T();
            var path = GetPath(typeof(T).Name);
            if (File.Exists(path))
                section.Load(XDocument.Load(path).Root);
            return section;
        }

        /// <summary>Writes the section's file; Config.Get gives this section from then on.</summary>
        public void SaveSection<T>(T section) where T : ConfigSection
        {
            var name = typeof(T).Name;
            var path = GetPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XDocument(section.ToXml(char.ToLowerInvariant(name[0]) + name.Substring(1))).Save(path);
            Telerik.Platform.Core.Config.Sections[typeof(T)] = section;
        }

        private static string GetPath(string sectionName)
        {
            var folder = HostingEnvironment.IsHosted
                ? HostingEnvironment.MapPath("~/App_Data/Configuration")
                : Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Configuration");
            return Path.Combine(folder, sectionName + ".config");
        }
    }
}
