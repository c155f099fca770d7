/*
 * Runs a before-request hook that turns the Windows user of a self-hosted request into a Nancy
 * user. Enable puts the hook ahead of the existing before-request hooks. On each request the hook
 * calls RetrieveCredentials and then lets the pipeline go on. That step works only when the
 * request is an EnhancedRequest, which keeps the HttpListenerContext. It passes the Windows
 * account name to the configured IEnhancedWinAuthUserMapper.
 */
using Nancy.Bootstrapper;
using Nancy.IO;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;

namespace Nancy.Hosting.Self.CyvoVexCustomisations
{
    /// <summary>
    /// A static helper class to enable Windows user based authentication.
    /// </summary>
    public static class EnhancedAuthentication
    {
        public static void Enable(IPipelines pipelines, EnhancedAuthenticationConfiguration configuration)
        {
            if (pipelines == null)
            {
                throw new ArgumentNullException("pipelines");
            }

            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            // It goes at the start so that CurrentUser is set before the hooks that were already
            // registered run.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(GetCredentialRetrievalHook(configuration));
        }

        private static Func<NancyContext, Response> GetCredentialRetrievalHook(EnhancedAuthenticationConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            return
                context =>
                {
                    RetrieveCredentials(context, configuration);
                    // Returning null lets the request go on to its route, because a non-null
                    // Response would end the pipeline here.
                    return null;
                };
        }

        private static void RetrieveCredentials(NancyContext context, EnhancedAuthenticationConfiguration configuration)
        {
            // Only EnhancedRequest carries the listener context, so a host that builds plain
            // Request objects makes every request throw once this is enabled.
            if (!(context.Request is EnhancedRequest))
            {
                throw new InvalidOperationException("Enhanced authentication can only be used with updated Nancy self hosting!");
            }

            var httpListenerContext = ((EnhancedRequest)context.Request).HttpListenerContext;
            var windowsUser = httpListenerContext.User;

            // An anonymous listener request has no User, so CurrentUser is left as it was.
            if (windowsUser != null)
            {
                var user = configuration.UserMapper.GetUserFromWindowsUsername(windowsUser.Identity.Name);
                // A mapper that returns null for an unknown name also leaves CurrentUser unset.
                if (user != null)
                {
                    context.CurrentUser = user;
                }
            }
        }
    }

    public class EnhancedAuthenticationConfiguration
    {
        public IEnhancedWinAuthUserMapper UserMapper { get; set; }
    }

    /// <summary>
    /// Keeps the HttpListenerContext next to the normal request data, so hooks can read the Windows
    /// principal the listener authenticated.
    /// </summary>
    public class EnhancedRequest : Request
    {
        private readonly HttpListenerContext httpListenerContext;

        public HttpListenerContext HttpListenerContext
        {
            get { return httpListenerContext; }
        }

        public EnhancedRequest(
            string method,
            Url url,
            RequestStream body,
            IDictionary<string, IEnumerable<string>> dictionary,
            string userHostAddress,
            byte[] certificate,
            string protocolVersion,
            HttpListenerContext httpListenerContext)
            : base(method, url, body, dictionary, userHostAddress, certificate, protocolVersion)
        {
            this.httpListenerContext = httpListenerContext;
        }
    }

    public interface IEnhancedWinAuthUserMapper
    {
        IUserIdentity GetUserFromWindowsUsername(string windowsUserName);
    }
}
