// Stand-in for Nancy: pipelines, bootstrapper and engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; }
        AfterPipeline AfterRequest { get; }
    }

    public class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; } = new BeforePipeline();
        public AfterPipeline AfterRequest { get; } = new AfterPipeline();
    }

    public class BeforePipeline
    {
        internal readonly List<Func<NancyContext, Response>> Items = new();

        public void AddItemToStartOfPipeline(Func<NancyContext, Response> item) => Items.Insert(0, item);

        public void AddItemToEndOfPipeline(Func<NancyContext, Response> item) => Items.Add(item);
    }

    public class AfterPipeline
    {
        internal readonly List<Action<NancyContext>> Items = new();

        public void AddItemToEndOfPipeline(Action<NancyContext> item) => Items.Add(item);
    }

    public interface INancyBootstrapper
    {
        void Initialise();
        INancyEngine GetEngine();
    }

    public interface INancyEngine
    {
        NancyContext HandleRequest(Request request);
    }
}

namespace Nancy
{
    using Nancy.Bootstrapper;

    public class DefaultNancyBootstrapper : INancyBootstrapper
    {
        private readonly Pipelines _pipelines = new Pipelines();

        public void Initialise() => ApplicationStartup(_pipelines);

        /// <summary>
        /// Nancy's bootstrapper throws if GetEngine is called before Initialise, but this stub
        /// builds the engine anyway. Hooks added later by ApplicationStartup still reach it,
        /// because the engine shares the same pipelines object.
        /// </summary>
        public INancyEngine GetEngine() => new NancyEngine(GetModuleFactories().ToList(), _pipelines);

        protected virtual void ApplicationStartup(IPipelines pipelines)
        {
        }

        /// <summary>
        /// Modules are found by reflection: every concrete NancyModule with a public parameterless
        /// constructor in the assemblies beside the program; each request gets a new instance.
        /// </summary>
        protected virtual IEnumerable<Func<NancyModule>> GetModuleFactories()
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try { Assembly.LoadFrom(file); } catch (Exception) { }
            }

            // Nancy resolves module constructor arguments from its container, but here a module
            // without a public parameterless constructor is silently left out.
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => typeof(NancyModule).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Distinct()
                .Select(t => (Func<NancyModule>)(() => (NancyModule)Activator.CreateInstance(t)));
        }
    }

    public class NancyEngine : INancyEngine
    {
        private readonly List<Func<NancyModule>> _modules;
        private readonly Pipelines _pipelines;

        public NancyEngine(List<Func<NancyModule>> modules, Pipelines pipelines)
        {
            _modules = modules;
            _pipelines = pipelines;
        }

        /// <summary>
        /// Before-request hooks run in order and the first non-null response ends the request; then
        /// the matching route runs (404 when none matches) and the after-request hooks.
        /// </summary>
        public NancyContext HandleRequest(Request request)
        {
            var context = new NancyContext { Request = request };
            foreach (var hook in _pipelines.BeforeRequest.Items)
            {
                context.Response = hook(context);
                // When a before hook answers, this stub skips the after-request hooks, whereas
                // Nancy still runs them on that response.
                if (context.Response != null) return context;
            }

            context.Response = Route(context);
            foreach (var hook in _pipelines.AfterRequest.Items)
                hook(context);

            return context;
        }

        private Response Route(NancyContext context)
        {
            // The first matching route in module order wins, whereas Nancy scores every candidate
            // and prefers literal segments over captures.
            foreach (var factory in _modules)
            {
                var module = factory();
                foreach (var route in module.Routes.Where(r => r.Method == context.Request.Method))
                {
                    var parameters = Match(route.Path, context.Request.Path);
                    if (parameters == null) continue;

                    module.Context = context;
                    var result = route.Action(parameters);
                    // Any other object becomes its ToString text, whereas Nancy negotiates such a
                    // model into a response, for example JSON.
                    return result as Response ?? (result is HttpStatusCode code ? code : (Response)result?.ToString());
                }
            }

            return HttpStatusCode.NotFound;
        }

        private static Dictionary<string, string> Match(string pattern, string path)
        {
            var expected = pattern.Trim('/').Split('/');
            var actual = path.Trim('/').Split('/');
            if (expected.Length != actual.Length) return null;

            var parameters = new Dictionary<string, string>();
            for (var i = 0; i < expected.Length; i++)
            {
                // Nancy's constraint, optional and greedy forms such as {id:int} are not
                // interpreted here. Such a segment is captured under the whole text inside the
                // braces, and the segment counts must still match exactly.
                if (expected[i].StartsWith("{") && expected[i].EndsWith("}"))
                    parameters[expected[i].Trim('{', '}')] = Uri.UnescapeDataString(actual[i]);
                else if (!string.Equals(expected[i], actual[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            return parameters;
        }
    }
}
