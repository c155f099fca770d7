/*
 * Tests for the Nancy self-host library that the plug-in's web server is built on. `Serve` starts
 * a `NancyHost` on a free loopback port and returns it with an `HttpClient` aimed at it. Callers
 * dispose the host. `HookBootstrapper` lets a test install before-request hooks at startup. The
 * tests cover the default pipeline, enhanced authentication that maps the listener's user, a hook
 * that writes the `HttpListener` response itself, and how `DataHubResponse` takes over the
 * response it wraps.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Hosting.Self;
using Nancy.Hosting.Self.DalnebexCustomisations;
using Xunit;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Enterprise.Tests
{
    public class NancyTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. The listener is stopped before
        /// returning, so the caller can bind that port.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private class HookBootstrapper : DefaultNancyBootstrapper
        {
            private readonly Action<IPipelines> _setup;

            public HookBootstrapper(Action<IPipelines> setup) => _setup = setup;

            /// <summary>
            /// Replaces the default startup with the test's action, which receives the pipelines to
            /// add hooks to.
            /// </summary>
            protected override void ApplicationStartup(IPipelines pipelines) => _setup(pipelines);
        }

        private static (NancyHost Host, HttpClient Client) Serve(INancyBootstrapper bootstrapper)
        {
            var url = $"http://127.0.0.1:{FreePort()}/";
            // The same URL is used for the host and the client's base address, so relative paths
            // reach this host.
            var host = new NancyHost(bootstrapper, new Uri(url));
            host.Start();
            return (host, new HttpClient { BaseAddress = new Uri(url) });
        }

        [Fact]
        public void SelfHostServesHelloWorldAndAnswersUnknownPathsWith404()
        {
            var (host, client) = Serve(new DefaultNancyBootstrapper());
            using (host)
            {
                Assert.Equal("Hello World", client.GetStringAsync("/").Result);
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/missing").Result.StatusCode);
            }
        }

        [Fact]
        public void EnhancedAuthenticationMapsListenerUserAndRejectsPlainRequests()
        {
            var bootstrapper = new HookBootstrapper(p =>
            {
                // A string returned from a before-request hook becomes the response body and ends
                // the pipeline. The body therefore shows which user the pipeline saw, or "nobody".
                p.BeforeRequest.AddItemToEndOfPipeline(c => c.CurrentUser?.UserName ?? "nobody");
                EnhancedAuthentication.Enable(p, new EnhancedAuthenticationConfiguration { UserMapper = new Nancy.Web.UserMapper() });
            });
            var (host, client) = Serve(bootstrapper);
            using (host)
            {
                Assert.Equal("nobody", client.GetStringAsync("/").Result);

                var request = new HttpRequestMessage(HttpMethod.Get, "/");
                // Basic credentials for "alice" are sent. The expected body shows that enhanced
                // authentication set the current user's name from the request.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("alice:pw")));
                Assert.Equal("alice", client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
            }

            // This request is built directly rather than arriving through the self host, so
            // enhanced authentication refuses it with an `InvalidOperationException`.
            var plain = new Request("GET", new Url { Path = "/" }, null, null, "127.0.0.1", null, "1.1");
            var error = Assert.Throws<InvalidOperationException>(() => bootstrapper.GetEngine().HandleRequest(plain));
            Assert.Equal("Enhanced authentication can only be used with updated Nancy self hosting!", error.Message);
        }

        [Fact]
        public void HookThatReturnsDoNotConvertOwnsTheListenerResponse()
        {
            var (host, client) = Serve(new HookBootstrapper(p => p.BeforeRequest.AddItemToEndOfPipeline(c =>
            {
                // The hook casts to `EnhancedRequest` to reach the raw listener context. It writes
                // the status, a header and the body, then closes the response. Returning the
                // sentinel tells the host not to write a Nancy response over it.
                var response = ((EnhancedRequest)c.Request).HttpListenerContext.Response;
                response.StatusCode = 202;
                response.AddHeader("X-Raw", "yes");
                response.OutputStream.Write(Encoding.UTF8.GetBytes("written by the hook"));
                response.Close();
                return WellKnownResponses.DoNotConvertNancyResponseToResponse;
            })));
            using (host)
            {
                var answer = client.GetAsync("/").Result;
                Assert.Equal(HttpStatusCode.Accepted, answer.StatusCode);
                Assert.Equal("yes", answer.Headers.GetValues("X-Raw").Single());
                Assert.Equal("written by the hook", answer.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// Records whether `Dispose` was called, so the test can check that the wrapper passes
        /// disposal on.
        /// </summary>
        private class TrackedResponse : Response
        {
            public bool Disposed;

            public override void Dispose() => Disposed = true;
        }

        [Fact]
        public void DataHubResponseTakesOverTheWrappedResponse()
        {
            Action<Stream> body = s => s.WriteByte(42);
            var inner = new TrackedResponse { StatusCode = Nancy.HttpStatusCode.BadRequest, ContentType = "application/json", Contents = body };
            inner.Cookies.Add(new NancyCookie("session", "1"));

            // After wrapping, the inner response has lost its contents to the hub. A header added
            // to the inner response later still shows on the hub, and the cookies and status code
            // are carried over. Disposing the hub disposes the inner response.
            var hub = new DataHubResponse(inner, new NancyContext());
            inner.Headers["X-Shared"] = "after";

            Assert.Same(body, hub.Contents);
            Assert.Null(inner.Contents);
            Assert.Equal("after", hub.Headers["X-Shared"]);
            Assert.Equal("session", hub.Cookies.Single().Name);
            Assert.Equal(Nancy.HttpStatusCode.BadRequest, hub.StatusCode);
            hub.Dispose();
            Assert.True(inner.Disposed);
        }
    }
}
