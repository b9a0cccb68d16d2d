// Stand-in for WIF 3.5's Microsoft.IdentityModel.Configuration.MicrosoftIdentityModelSection: only the members this project calls.
using System.Configuration;
using System.Xml;

namespace Microsoft.IdentityModel.Configuration
{
    /// <summary>
    /// The <c>microsoft.identityModel</c> configuration section: its <c>service</c> elements.
    /// </summary>
    public class MicrosoftIdentityModelSection : IConfigurationSectionHandler
    {
        private const string SectionName = "microsoft.identityModel";

        public MicrosoftIdentityModelSection()
        {
            this.ServiceElements = new ServiceElementCollection();
        }

        /// <summary>
        /// The section of the application's configuration, or null when it has none.
        /// </summary>
        public static MicrosoftIdentityModelSection Current
        {
            get { return ConfigurationManager.GetSection(SectionName) as MicrosoftIdentityModelSection; }
        }

        public ServiceElementCollection ServiceElements { get; private set; }

        object IConfigurationSectionHandler.Create(object parent, object configContext, XmlNode section)
        {
            var result = new MicrosoftIdentityModelSection();
            foreach (XmlNode node in section.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && node.LocalName == "service")
                {
                    result.ServiceElements.Add(new ServiceElement((XmlElement)node));
                }
            }

            return result;
        }
    }
}
