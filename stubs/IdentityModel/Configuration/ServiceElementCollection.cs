// Stand-in for WIF 3.5's Microsoft.IdentityModel.Configuration.ServiceElementCollection: only the members this project calls.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.IdentityModel.Configuration
{
    /// <summary>
    /// The <c>service</c> elements of the section.
    /// </summary>
    public class ServiceElementCollection : List<ServiceElement>
    {
        /// <summary>
        /// Gives the service element with the given name (null or empty: the one without a name),
        /// or null when there is none.
        /// </summary>
        public ServiceElement GetElement(string name)
        {
            name = name ?? string.Empty;
            return this.FirstOrDefault(e => e.Name == name);
        }
    }
}
