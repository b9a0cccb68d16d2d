/*
 * Tests the configuration classes on a sample section: defaults converted to the property types,
 * loading from a file into a dictionary of elements keyed by Uri, and saving a section back.
 * SampleConfig has three attributes with defaults and a collection of SampleIssuer elements keyed
 * by their uri attribute. Each issuer carries a parameters name/value collection. ConfigManager
 * reads the section from the file under App_Data/Configuration, and after SaveSection, Config.Get
 * returns the saved instance.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using Telerik.Configuration;
using Telerik.Platform.Core;
using Xunit;

public class SampleConfig : ConfigSection
{
    [ConfigurationProperty("title", DefaultValue = "none")]
    public string Title { get => (string)this["title"]; set => this["title"] = value; }

    [ConfigurationProperty("retries", DefaultValue = 3)]
    public int Retries { get => (int)this["retries"]; set => this["retries"] = value; }

    /// <summary>
    /// The default is written as the string Friday but read back as a DayOfWeek, so it must be
    /// converted to the enum rather than kept as text.
    /// </summary>
    [ConfigurationProperty("day", DefaultValue = "Friday")]
    public DayOfWeek Day { get => (DayOfWeek)this["day"]; set => this["day"] = value; }

    /// <summary>
    /// AddItemName makes each child element named issuer an entry of the dictionary, keyed by the
    /// element's IsKey property, its Uri.
    /// </summary>
    [ConfigurationProperty("issuers")]
    [ConfigurationCollection(typeof(SampleIssuer), AddItemName = "issuer")]
    public ConfigElementDictionary<Uri, SampleIssuer> Issuers => (ConfigElementDictionary<Uri, SampleIssuer>)this["issuers"];
}

public class SampleIssuer : ConfigElement
{
    /// <summary>
    /// Elements are built with their parent element, as the save test does with new
    /// SampleIssuer(config).
    /// </summary>
    public SampleIssuer(ConfigElement parent) : base(parent) { }

    [ConfigurationProperty("uri", IsRequired = true, IsKey = true)]
    public Uri Uri { get => (Uri)this["uri"]; set => this["uri"] = value; }

    [ConfigurationProperty("parameters")]
    public NameValueCollection Parameters => (NameValueCollection)this["parameters"];
}

public class ConfigTests
{
    /// <summary>
    /// Path the load test writes and GetSection is expected to read SampleConfig from.
    /// </summary>
    private static readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Configuration", "SampleConfig.config");

    [Fact]
    public void UnsetValuesReadAsTheirDefaultValueInThePropertyType()
    {
        // A section made with new and never loaded still answers with its defaults, each converted
        // to the property's type: string, int and DayOfWeek.
        var config = new SampleConfig();
        Assert.Equal("none", config.Title);
        Assert.Equal(3, config.Retries);
        Assert.Equal(DayOfWeek.Friday, config.Day);
    }

    [Fact]
    public void FileLoadsIntoDictionaryKeyedByUri()
    {
        // The folder may be missing in a fresh output directory; CreateDirectory does nothing when
        // it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, @"<sampleConfig retries='5'><issuers>
            <issuer uri='http://127.0.0.1/a'><parameters><add key='k' value='v' /></parameters></issuer>
            <issuer uri='http://127.0.0.1/b' /></issuers></sampleConfig>");

        var config = ConfigManager.GetManager().GetSection<SampleConfig>();

        Assert.Equal(5, config.Retries);
        // Lookups use new Uri instances, so keys match by Uri equality, not by reference.
        Assert.Equal("v", config.Issuers[new Uri("http://127.0.0.1/a")].Parameters["k"]);
        // An issuer with no parameters element still has an empty collection, not null.
        Assert.Empty(config.Issuers[new Uri("http://127.0.0.1/b")].Parameters);
        Assert.False(config.Issuers.ContainsKey(new Uri("http://127.0.0.1/c")));
    }

    [Fact]
    public void SavedSectionIsWhatConfigGetsAndWhatTheFileHolds()
    {
        var manager = ConfigManager.GetManager();
        var config = new SampleConfig { Title = "saved", Day = DayOfWeek.Monday };
        var uri = new Uri("http://127.0.0.1/x");
        config.Issuers.Add(uri, new SampleIssuer(config) { Uri = uri });
        config.Issuers[uri].Parameters["p"] = "1";

        manager.SaveSection(config);

        // After SaveSection, Config.Get hands back the very object that was saved.
        Assert.Same(config, Config.Get<SampleConfig>());
        var reread = manager.GetSection<SampleConfig>();
        Assert.Equal("saved", reread.Title);
        Assert.Equal(DayOfWeek.Monday, reread.Day);
        // Retries was never set before saving, so the reread shows its default of 3.
        Assert.Equal(3, reread.Retries);
        Assert.Equal("1", reread.Issuers[uri].Parameters["p"]);
    }
}
