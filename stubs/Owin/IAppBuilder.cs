// Stand-in for the Owin package (not served here): the application builder that OWIN middleware is added to.
// Use takes a middleware as a Func<AppFunc, AppFunc> (AppFunc = Func<IDictionary<string, object>, Task> over the
// OWIN environment) or as an OwinMiddleware type with its constructor arguments; the Microsoft.Owin stand-in builds it.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);

        IAppBuilder New();
    }
}
