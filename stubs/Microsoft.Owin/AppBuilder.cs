// Stand-in for Katana's Microsoft.Owin (not served here): the application builder that chains middleware into one
// OWIN application (AppFunc), and the Use/Map extensions the Gateway's Startup calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Builder
{
    public class AppBuilder : global::Owin.IAppBuilder
    {
        readonly List<Func<AppFunc, AppFunc>> middleware = new List<Func<AppFunc, AppFunc>>();

        public AppBuilder() : this(new Dictionary<string, object>(StringComparer.Ordinal)) { }

        AppBuilder(IDictionary<string, object> properties) { Properties = properties; }

        public IDictionary<string, object> Properties { get; }

        // A branch shares the properties (the data protection provider, the host's default end).
        public global::Owin.IAppBuilder New() => new AppBuilder(Properties);

        public global::Owin.IAppBuilder Use(object middleware, params object[] args)
        {
            this.middleware.Add(ToFactory(middleware, args));
            return this;
        }

        // The chain ends in the host's "builder.DefaultApp" when it gave one, else in a 404.
        public object Build(Type returnType)
        {
            if (returnType != typeof(AppFunc)) throw new NotSupportedException("Only " + typeof(AppFunc) + " can be built.");
            AppFunc app = Properties.TryGetValue("builder.DefaultApp", out object end) && end is AppFunc defaultApp ? defaultApp : NotFound;
            for (int i = middleware.Count - 1; i >= 0; i--) app = middleware[i](app);
            return app;
        }

        static Task NotFound(IDictionary<string, object> env)
        {
            env["owin.ResponseStatusCode"] = 404;
            return Task.FromResult(0);
        }

        // A Func<AppFunc, AppFunc>, a handler taking the context and the next step, or an OwinMiddleware type
        // (constructor: next, args...).
        static Func<AppFunc, AppFunc> ToFactory(object middleware, object[] args)
        {
            if (middleware is Func<AppFunc, AppFunc> factory) return factory;
            // app.Use(async (IOwinContext context, Func<Task> next) => ...) binds here: a lambda with typed
            // parameters converts to object, so the instance method wins over the extension
            if (middleware is Func<IOwinContext, Func<Task>, Task> handler)
                return next => env => handler(new OwinContext(env), () => next(env));
            if (middleware is Type type && typeof(OwinMiddleware).IsAssignableFrom(type))
                return next =>
                {
                    var instance = (OwinMiddleware)Activator.CreateInstance(type, new object[] { new AppFuncMiddleware(next) }.Concat(args).ToArray());
                    return env => instance.Invoke(new OwinContext(env));
                };
            throw new NotSupportedException("Unsupported middleware: " + middleware);
        }

        // The rest of the chain as the Next of an OwinMiddleware.
        sealed class AppFuncMiddleware : OwinMiddleware
        {
            readonly AppFunc next;
            public AppFuncMiddleware(AppFunc next) : base(null) { this.next = next; }
            public override Task Invoke(IOwinContext context) => next(context.Environment);
        }
    }
}

namespace Owin
{
    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) => app.Use(typeof(T), args);

        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler) => app.Use((object)handler);
    }

    public static class MapExtensions
    {
        // Requests under pathMatch go to the branch, with the match moved from the path to the path base.
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var match = new PathString(pathMatch);
            IAppBuilder branchBuilder = app.New();
            configuration(branchBuilder);
            var branch = (AppFunc)branchBuilder.Build(typeof(AppFunc));
            return app.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                IOwinRequest request = new OwinContext(env).Request;
                if (!request.Path.StartsWithSegments(match, out PathString remaining)) return next(env);
                PathString pathBase = request.PathBase, path = request.Path;
                request.PathBase = pathBase.Add(match);
                request.Path = remaining;
                return branch(env).ContinueWith(t =>
                {
                    request.PathBase = pathBase;
                    request.Path = path;
                    return t;
                }, TaskContinuationOptions.ExecuteSynchronously).Unwrap();
            }));
        }
    }
}
