/*
 * Handler that adds a fixed set of headers to every outgoing request before passing the request
 * on.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal class HttpClientCustomHeaderHandler : HttpClientHandler
    {
        private readonly Dictionary<string, string> headers;

        public HttpClientCustomHeaderHandler(Dictionary<string, string> headers)
        {
            // The dictionary is kept by reference, so later changes to it affect later requests.
            this.headers = headers;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            foreach (var header in headers)
            {
                // content headers such as Content-type go to the content
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null && !request.Content.Headers.Contains(header.Key))
                {
                    // A header already on the content is left alone. When the request has no
                    // content, a header the request headers rejected is dropped.
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
