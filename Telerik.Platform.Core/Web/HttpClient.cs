/*
 * Sends one synchronous HttpWebRequest with optional headers and body, and returns the status, the
 * UTF-8 body text and the response headers.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Telerik.Platform.Core.Web
{
    public class HttpClient
    {
        /// <summary>
        /// Sends a request and reads the answer. An error status does not throw: its code and
        /// body are returned like any other.
        /// </summary>
        public HttpStatusCode Request(string url, out string responseText, out WebHeaderCollection responseHeaders,
            byte[] data = null, string method = "GET", string contentType = "", WebHeaderCollection requestHeaders = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (requestHeaders != null)
                request.Headers.Add(requestHeaders);
            if (!contentType.IsNullOrEmpty())
                request.ContentType = contentType;
            if (data != null)
            {
                // ContentLength is set before the request stream is opened, since the body is
                // written before GetResponse.
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }

            HttpWebResponse response;
            try
            {
                // HttpWebRequest throws WebException for error statuses; the response it carries
                // is read below like a success.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                // Failures with no response, such as name resolution errors or timeouts, still
                // throw.
                if (response == null)
                    throw;
            }

            // The body is decoded as UTF-8 whatever charset the response names.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseText = reader.ReadToEnd();
                responseHeaders = response.Headers;
                return response.StatusCode;
            }
        }
    }
}
