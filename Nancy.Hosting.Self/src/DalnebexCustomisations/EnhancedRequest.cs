namespace Nancy.Hosting.Self.DalnebexCustomisations
{
    using System.Collections.Generic;
    using System.Net;
    using Nancy;
    using Nancy.IO;

    /// <summary>
    /// Extends original Nancy Request.
    /// </summary>
    public class EnhancedRequest : Request
    {
        /// <summary>
        /// Kept beside the Nancy request so pipeline hooks can reach listener-only data such as the
        /// authenticated Windows user.
        /// </summary>
        private readonly HttpListenerContext _httpListenerContext;

        /// <summary>
        /// Gets the raw <see cref="HttpListenerContext"/> object from HttpListener.
        /// </summary>
        public HttpListenerContext HttpListenerContext { get { return _httpListenerContext; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnhancedRequest"/> class.
        /// </summary>
        /// <param name="httpMethod">The HTTP data transfer method used by the client.</param>
        /// <param name="nancyUrl">The requested url</param>
        /// <param name="requestStream">The <see cref="RequestStream"/> that represents the incoming HTTP body.</param>
        /// <param name="headers">The collection of headers in the request.</param>
        /// <param name="ipAddress">The IP address of the client making the request.</param>
        /// <param name="certificate">Optional client certificate.</param>
        /// <param name="protocolVersion">The HTTP protocol version.</param>
        /// <param name="httpListenerContext">The context object from HttpListener.</param>
        public EnhancedRequest(
            string httpMethod,
            Url nancyUrl,
            RequestStream requestStream,
            IDictionary<string, IEnumerable<string>> headers,
            string ipAddress,
            byte[] certificate,
            string protocolVersion,
            HttpListenerContext httpListenerContext)
            : base(httpMethod, nancyUrl, requestStream, headers, ipAddress, certificate, protocolVersion)
        {
            // Stored as given with no null check; EnhancedAuthentication reads its User on every
            // request, so a null context there throws.
            _httpListenerContext = httpListenerContext;
        }
    }
}
