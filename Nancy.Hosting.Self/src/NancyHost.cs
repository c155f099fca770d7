/*
 * Serves Nancy over HttpListener. Start opens the listener on every base URI, and a background
 * loop accepts contexts, handing each one to Process on its own task. Process copies the listener
 * request into an EnhancedRequest that also keeps the HttpListenerContext, runs it through the
 * engine the bootstrapper produced in the constructor, and has WriteResponse copy the status,
 * headers, cookies, content type and body back. Stop closes the listener, which makes the pending
 * GetContextAsync fail and so ends the loop.
 */
namespace Nancy.Hosting.Self
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using Nancy.Bootstrapper;
    using Nancy.Hosting.Self.DalnebexCustomisations;
    using Nancy.IO;

    /// <summary>
    /// Updated Nancy self hosting: serves Nancy over HttpListener and hands every request to Nancy
    /// as an <see cref="EnhancedRequest"/> carrying its HttpListenerContext.
    /// </summary>
    public class NancyHost : IDisposable
    {
        private readonly Uri[] _baseUris;
        private readonly INancyEngine _engine;
        private HttpListener _listener;

        public NancyHost(params Uri[] baseUris)
            : this(new DefaultNancyBootstrapper(), baseUris)
        {
        }

        public NancyHost(INancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            _baseUris = baseUris;
            // The engine is asked for only after Initialise has run on the same bootstrapper, so
            // this order must stay.
            bootstrapper.Initialise();
            _engine = bootstrapper.GetEngine();
        }

        public void Start()
        {
            _listener = new HttpListener
            {
                // Anonymous requests pass; a client that sends credentials is authenticated, so
                // HttpListenerContext.User carries its user name.
                AuthenticationSchemeSelectorDelegate = request =>
                    request.Headers["Authorization"] == null ? AuthenticationSchemes.Anonymous : AuthenticationSchemes.Basic
            };
            // As in Nancy's own self host, localhost is rewritten to listen on every address.
            foreach (var uri in _baseUris)
                _listener.Prefixes.Add(uri.ToString().Replace("//localhost", "//+").TrimEnd('/') + "/");

            _listener.Start();
            // The loop captures this listener instance. Stop clearing _listener, or a later Start
            // replacing it, therefore never redirects a loop that is already running.
            var listener = _listener;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Once the listener is closed, GetContextAsync throws, and the loop ends
                    // quietly here.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // The task is not awaited, so the loop can accept the next request at once
                    // while this one is processed.
                    _ = Task.Run(() => Process(context));
                }
            });
        }

        public void Stop()
        {
            // Setting the field to null makes a second Stop, or a Dispose after Stop, do nothing,
            // and lets Start create a fresh listener.
            _listener?.Close();
            _listener = null;
        }

        public void Dispose() => Stop();

        private void Process(HttpListenerContext context)
        {
            var listenerRequest = context.Request;
            // Each header key keeps all of its values, so a repeated header is not collapsed. The
            // context goes in last so that pipeline hooks can reach the listener response
            // directly.
            var request = new EnhancedRequest(
                listenerRequest.HttpMethod,
                new Url
                {
                    Scheme = listenerRequest.Url.Scheme,
                    HostName = listenerRequest.Url.Host,
                    Port = listenerRequest.Url.Port,
                    Path = listenerRequest.Url.AbsolutePath,
                    Query = listenerRequest.Url.Query
                },
                new RequestStream(listenerRequest.InputStream),
                listenerRequest.Headers.AllKeys.ToDictionary(k => k, k => (IEnumerable<string>)listenerRequest.Headers.GetValues(k)),
                listenerRequest.RemoteEndPoint?.Address.ToString(),
                null,
                listenerRequest.ProtocolVersion.ToString(),
                context);

            Response response;
            try
            {
                // Any exception from the pipeline becomes a 500 response whose plain-text body is
                // the exception message.
                response = _engine.HandleRequest(request).Response;
            }
            catch (Exception ex)
            {
                response = new Response { StatusCode = Nancy.HttpStatusCode.InternalServerError, ContentType = "text/plain", Contents = s => s.Write(Encoding.UTF8.GetBytes(ex.Message)) };
            }

            // The hook that returned this response has written the listener response itself.
            if (ReferenceEquals(response, WellKnownResponses.DoNotConvertNancyResponseToResponse))
                return;

            try
            {
                // If writing fails, for example because the client has gone, Abort drops the
                // connection. The finally block disposes the Nancy response in every case, except
                // for the early return above.
                WriteResponse(context.Response, response);
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
            finally
            {
                response.Dispose();
            }
        }

        /// <summary>
        /// Status, reason, headers and content type are all set before the body, because
        /// HttpListener sends the headers with the first bytes written to OutputStream.
        /// </summary>
        private static void WriteResponse(HttpListenerResponse target, Response response)
        {
            target.StatusCode = (int)response.StatusCode;
            if (response.ReasonPhrase != null)
                target.StatusDescription = response.ReasonPhrase;
            foreach (var header in response.Headers)
                target.AddHeader(header.Key, header.Value);
            // AppendHeader adds a value where AddHeader replaces one, so every cookie gets its own
            // Set-Cookie entry.
            foreach (var cookie in response.Cookies)
                target.AppendHeader("Set-Cookie", cookie.ToString());
            if (response.ContentType != null)
                target.ContentType = response.ContentType;

            // A response with no Contents delegate gets an empty body. Close then finishes the
            // response.
            response.Contents?.Invoke(target.OutputStream);
            target.Close();
        }
    }
}
