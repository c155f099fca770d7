// Stand-in for Nancy: modules and their routes.
using System;
using System.Collections.Generic;

namespace Nancy
{
    public abstract class NancyModule
    {
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        internal List<(string Method, string Path, Func<IDictionary<string, string>, object> Action)> Routes { get; } = new();

        public NancyContext Context { get; internal set; }
        public Request Request => Context?.Request;

        protected NancyModule()
        {
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
        }

        public class RouteBuilder
        {
            private readonly string _method;
            private readonly NancyModule _module;

            internal RouteBuilder(string method, NancyModule module)
            {
                _method = method;
                _module = module;
            }

            /// <summary>
            /// A path segment in braces, such as {orderId}, captures that segment under its name.
            /// </summary>
            public Func<IDictionary<string, string>, object> this[string path]
            {
                set { _module.Routes.Add((_method, path, value)); }
            }
        }
    }
}
