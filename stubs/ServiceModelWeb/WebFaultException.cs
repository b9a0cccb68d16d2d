// Stand-in for WebFaultException<T> of System.ServiceModel.Web, which Mono's runtime assembly
// lacks: a fault that carries a detail and the HTTP status code to answer with.
using System.Net;
using System.ServiceModel;

namespace System.ServiceModel.Web
{
    public class WebFaultException<T> : FaultException<T>
    {
        public WebFaultException(T detail, HttpStatusCode statusCode)
            : base(detail)
        {
            this.StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
