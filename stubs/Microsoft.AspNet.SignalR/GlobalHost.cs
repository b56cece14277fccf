// Stand-in for Microsoft.AspNet.SignalR (server, not served here): GlobalHost with its configuration, dependency
// resolver and connection manager (hub contexts for code outside a hub), HubConfiguration, and RunSignalR, which
// ends an OWIN branch with the hub endpoint (HubServer).
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        public static IDependencyResolver DependencyResolver { get; set; } = new DefaultDependencyResolver();

        public static IConfigurationManager Configuration { get; } = new ConfigurationManager();

        public static IConnectionManager ConnectionManager { get; } = new ConnectionManager(HubServer.Instance);
    }

    public interface IConfigurationManager
    {
        TimeSpan TransportConnectTimeout { get; set; }

        TimeSpan DisconnectTimeout { get; set; }

        int? MaxIncomingWebSocketMessageSize { get; set; }
    }

    internal class ConfigurationManager : IConfigurationManager
    {
        public TimeSpan TransportConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Any value is taken as it is in this stub, unlike SignalR, whose setter throws below six
        /// seconds and also sets the keep-alive interval from it.
        /// </summary>
        public TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public int? MaxIncomingWebSocketMessageSize { get; set; } = 64 * 1024;
    }

    public interface IDependencyResolver
    {
        object GetService(Type serviceType);

        void Register(Type serviceType, Func<object> activator);
    }

    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, Func<object>> _activators = new ConcurrentDictionary<Type, Func<object>>();

        public virtual object GetService(Type serviceType) => _activators.TryGetValue(serviceType, out var activator) ? activator() : null;

        public virtual void Register(Type serviceType, Func<object> activator) => _activators[serviceType] = activator;
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;

        IHubContext GetHubContext(string hubName);
    }

    internal class ConnectionManager : IConnectionManager
    {
        private readonly HubServer _server;

        public ConnectionManager(HubServer server)
        {
            _server = server;
        }

        public IHubContext GetHubContext<T>() where T : Hub => GetHubContext(HubServer.NameOf(typeof(T)));

        public IHubContext GetHubContext(string hubName) => new HubContext(_server, hubName);
    }

    public class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }

        public bool EnableJSONP { get; set; }

        public bool EnableJavaScriptProxies { get; set; } = true;

        public IDependencyResolver Resolver { get; set; } = GlobalHost.DependencyResolver;
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        public static IAppBuilder RunSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => env => HubServer.Instance.Process(env, configuration)));
        }
    }
}
