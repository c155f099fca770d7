/*
 * Provides one shared marker Response that skips custom status-code handling, and the private
 * constructor keeps it the only instance.
 */
namespace Nancy.Hosting.Self.CyvoVexCustomisations
{
    public class WellKnownResponses : Response, ISkipCustomStatusCodeHandler
    {
        private WellKnownResponses()
        {

        }

        public static readonly WellKnownResponses DoNotConvertNancyResponseToResponse = new WellKnownResponses();
    }
}
