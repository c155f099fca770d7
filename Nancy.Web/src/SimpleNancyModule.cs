/*
 * Answers GET requests for the root path with the plain text "Hello World".
 */
using Nancy;

namespace Nancy.Web {
	public class SimpleNancyModule : NancyModule {
		public SimpleNancyModule()
		{
			Get["/"] = _ => "Hello World";
		}
	}
}
