using System.Runtime.Serialization;

namespace Telerik.Platform.Core.Web
{
    /// <summary>The detail of a WebFaultException: what went wrong.</summary>
    [DataContract]
    public class HttpError
    {
        [DataMember]
        public string Description { get; set; }
    }
}
