/*
 * Wraps a Nancy response with its request context, taking over its status, headers, content type,
 * reason phrase, body and cookies, and disposes the wrapped response along with itself.
 */
namespace Nancy.Hosting.Self
{
    public class DataHubResponse : Response
    {
        public DataHubResponse()
        { }

        public DataHubResponse(Response internalResponse, NancyContext context)
        {
            this.InternalResponse = internalResponse;
            this.Context = context;
            this.StatusCode = internalResponse.StatusCode;
            this.Headers = internalResponse.Headers;
            this.ContentType = internalResponse.ContentType;
            this.ReasonPhrase = internalResponse.ReasonPhrase;
            this.Contents = internalResponse.Contents;
            // Clearing the inner body leaves this wrapper as its only holder.
            internalResponse.Contents = null;
            foreach (var item in internalResponse.Cookies)
            {
                this.Cookies.Add(item);
            }
        }

        public NancyContext Context;
        public Response InternalResponse;
        public override void Dispose()
        {
            // InternalResponse is null when the parameterless constructor was used.
            if (this.InternalResponse != null)
            {
                this.InternalResponse.Dispose();
            }
            base.Dispose();
        }
    }
}
