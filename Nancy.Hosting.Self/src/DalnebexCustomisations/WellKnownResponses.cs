namespace Nancy.Hosting.Self.DalnebexCustomisations
{
    /// <summary>
    /// Response that can be returned to Nancy from pipeline hooks.
    /// </summary>
    public class WellKnownResponses : Response, ISkipCustomStatusCodeHandler
    {
        /// <summary>
        /// The private constructor keeps the single shared instance below as the only one, so hooks
        /// can compare against it by reference.
        /// </summary>
        private WellKnownResponses()
        {
        }
        /// <summary>
        /// Well-known response instance that skips custom status code handling.
        /// </summary>
        public static readonly WellKnownResponses DoNotConvertNancyResponseToResponse = new WellKnownResponses();
    }
}
