namespace Nancy.Hosting.Self.DalnebexCustomisations
{
    using System;
    using Nancy.Bootstrapper;

    /// <summary>
    /// Credentials used to retrieve relevant user details from a request
    /// </summary>
    public static class EnhancedAuthentication
    {
        /// <summary>
        /// Enables Enhanced Authentication within the provided <see cref="IPipelines"/> instance.
        /// </summary>
        /// <param name="pipelines">The application pipelines to attach to.</param>
        /// <param name="configuration">Enhanced authentication configuration used during request processing.</param>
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

            // Added at the start of BeforeRequest so the current user is set before any hook
            // registered earlier runs and checks it.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(GetCredentialRetrievalHook(configuration));
        }

        /// <summary>
        /// Returns a delegate that can be invoked to retrieve the user's credentials from a request
        /// </summary>
        /// <param name="configuration">Authentication configuration.</param>
        /// <returns>Request handling delegate</returns>
        private static Func<NancyContext, Response> GetCredentialRetrievalHook(EnhancedAuthenticationConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            // The hook always returns null, so Nancy carries on with the request; it never ends
            // the request itself.
            return context =>
            {
                RetrieveCredentials(context, configuration);
                return null;
            };
        }

        private static void RetrieveCredentials(NancyContext context, EnhancedAuthenticationConfiguration configuration)
        {
            // Only requests built as EnhancedRequest carry the HttpListenerContext; any other
            // request type makes every request fail here.
            var enhancedRequest = context.Request as EnhancedRequest;
            if (enhancedRequest == null)
            {
                throw new InvalidOperationException("Enhanced authentication can only be used with updated Nancy self hosting!");
            }

            // User is null when the listener did not authenticate the caller, and then the request
            // goes on with no current user.
            var user = enhancedRequest.HttpListenerContext.User;
            if (user != null)
            {
                // A null result from the mapper leaves CurrentUser as it was, so unmatched Windows
                // accounts stay anonymous rather than failing.
                var currentUser = configuration.UserMapper.GetUserFromWindowsUsername(user.Identity.Name);
                if (currentUser != null)
                {
                    context.CurrentUser = currentUser;
                }
            }
        }
    }
}
