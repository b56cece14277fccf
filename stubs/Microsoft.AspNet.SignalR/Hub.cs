// Stand-in for Microsoft.AspNet.SignalR (server, not served here): the hub base class, its caller context, the
// hub name attribute and the client and group views that a hub and IHubContext hand out. Client calls are dynamic:
// Clients.Group("g").Method(args) queues {"H":hub,"M":"Method","A":[args]} for every connection in the group.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public IHubCallerConnectionContext<dynamic> Clients { get; set; }

        public HubCallerContext Context { get; set; }

        public IGroupManager Groups { get; set; }

        /// <summary>
        /// Only this callback exists in this stub, unlike SignalR, whose hub also has OnReconnected
        /// and OnDisconnected and is disposed after each call.
        /// </summary>
        public virtual Task OnConnected() => Task.FromResult(0);
    }

    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }

        IGroupManager Groups { get; }
    }

    public interface IGroupManager
    {
        Task Add(string connectionId, string groupName);

        Task Remove(string connectionId, string groupName);
    }

    internal class HubContext : IHubContext
    {
        public HubContext(HubServer server, string hubName, string connectionId = null)
        {
            var groups = new GroupManager(server, hubName);
            Clients = new ConnectionContext(server, groups, connectionId);
            Groups = groups;
        }

        public IHubConnectionContext<dynamic> Clients { get; }

        public IGroupManager Groups { get; }
    }

    internal class GroupManager : IGroupManager
    {
        private readonly HubServer _server;

        public GroupManager(HubServer server, string hubName)
        {
            _server = server;
            HubName = hubName;
        }

        public string HubName { get; }

        public Task Add(string connectionId, string groupName)
        {
            _server.Find(connectionId)?.AddGroup(Key(groupName));
            return Task.FromResult(0);
        }

        public Task Remove(string connectionId, string groupName)
        {
            _server.Find(connectionId)?.RemoveGroup(Key(groupName));
            return Task.FromResult(0);
        }

        public string Key(string groupName) => HubName + "." + groupName;
    }

    internal class ConnectionContext : IHubCallerConnectionContext<object>
    {
        private readonly HubServer _server;
        private readonly GroupManager _groups;
        private readonly string _connectionId;

        public ConnectionContext(HubServer server, GroupManager groups, string connectionId)
        {
            _server = server;
            _groups = groups;
            _connectionId = connectionId;
        }

        /// <summary>
        /// All reaches every connection the server holds, whichever hubs it named when it
        /// connected, unlike SignalR, which sends only to connections that subscribed to this hub.
        /// </summary>
        public object All => Proxy(c => true);

        public object Caller => Proxy(c => c.Id == _connectionId);

        public object Client(string connectionId) => Proxy(c => c.Id == connectionId);

        public object User(string userId) => Proxy(c => c.UserName == userId);

        public object Group(string groupName) => Groups(new[] { groupName });

        public object Groups(IList<string> groupNames)
        {
            var keys = groupNames.Select(_groups.Key).ToList();
            return Proxy(c => c.InAnyGroup(keys));
        }

        private ClientProxy Proxy(Func<Connection, bool> match) => new ClientProxy(_server, _groups.HubName, match);
    }

    internal class ClientProxy : DynamicObject
    {
        private readonly HubServer _server;
        private readonly string _hubName;
        private readonly Func<Connection, bool> _match;

        public ClientProxy(HubServer server, string hubName, Func<Connection, bool> match)
        {
            _server = server;
            _hubName = hubName;
            _match = match;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            _server.Send(_match, _hubName, binder.Name, args);
            result = Task.FromResult(0);
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
    }

    public class HubCallerContext
    {
        /// <summary>
        /// This stub takes the principal directly, unlike SignalR, whose constructor takes the
        /// request and the connection id and reads the user from the request.
        /// </summary>
        public HubCallerContext(string connectionId, IPrincipal user)
        {
            ConnectionId = connectionId;
            User = user;
        }

        public string ConnectionId { get; }

        public IPrincipal User { get; }
    }

    public interface IHubConnectionContext<T>
    {
        T All { get; }

        T Client(string connectionId);

        T User(string userId);

        T Group(string groupName);

        T Groups(IList<string> groupNames);
    }

    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T Caller { get; }
    }
}
