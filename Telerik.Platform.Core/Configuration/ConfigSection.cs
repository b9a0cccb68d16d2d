namespace Telerik.Configuration
{
    /// <summary>
    /// The root element of a configuration section, stored in App_Data/Configuration/{class name}.config.
    /// </summary>
    public class ConfigSection : ConfigElement
    {
        public ConfigSection()
            : base(null)
        {
        }
    }
}
