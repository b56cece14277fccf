// Stand-in for Microsoft.AspNet.SignalR (server, not served here): the hub endpoint, OWIN middleware over the raw
// environment, speaking the SignalR 2 wire protocol over long polling: negotiate, connect, start, poll, reconnect,
// send (hub invocation {"H","M","A","I"} answered {"I","R"} or {"I","E"}), abort and ping. Other transports are
// refused, so the client falls back to long polling. Connections, their groups and queued client calls live in
// memory; the connection token carries the connection's user, which may not change while it lives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    internal class HubServer
    {
        public static readonly HubServer Instance = new HubServer();

        /// <summary>
        /// Long polls are held up to 90 seconds here, and that is announced as ConnectionTimeout,
        /// unlike SignalR's default of 110 seconds.
        /// </summary>
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(90);
        private readonly JsonSerializer _serializer = new JsonSerializer();
        private readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();
        private readonly Timer _sweeper;
        private Dictionary<string, Type> _hubs;

        private HubServer()
        {
            _sweeper = new Timer(_ => Sweep(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        public static string NameOf(Type hubType) => hubType.GetCustomAttribute<HubNameAttribute>()?.HubName ?? hubType.Name;

        public Connection Find(string connectionId) => connectionId != null && _connections.TryGetValue(connectionId, out var c) ? c : null;

        public void Send(Func<Connection, bool> match, string hubName, string method, object[] args)
        {
            var message = new JObject
            {
                ["H"] = hubName,
                ["M"] = method,
                ["A"] = new JArray(args.Select(a => a == null ? JValue.CreateNull() : JToken.FromObject(a, _serializer)))
            };

            foreach (var connection in _connections.Values.Where(match))
            {
                connection.Enqueue(message);
            }
        }

        public async Task Process(IDictionary<string, object> env, HubConfiguration configuration)
        {
            var path = (string)env["owin.RequestPath"];
            var operation = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
            var query = ParseForm(env.TryGetValue("owin.RequestQueryString", out var q) ? (string)q : "");
            var user = env.TryGetValue("server.User", out var u) ? u as IPrincipal : null;
            var userName = user?.Identity?.IsAuthenticated == true ? user.Identity.Name ?? "" : "";

            if (operation == "negotiate")
            {
                await Write(env, 200, Negotiate(env, query, userName));
                return;
            }

            if (operation == "ping")
            {
                await Write(env, 200, "{\"Response\":\"pong\"}");
                return;
            }

            if (!new[] { "connect", "reconnect", "poll", "start", "send", "abort" }.Contains(operation))
            {
                await Write(env, 404, "Unknown SignalR request", "text/plain");
                return;
            }

            query.TryGetValue("connectionToken", out var token);
            var connection = Find(token?.Split(':')[0]);

            if (connection == null)
            {
                // A connection this server does not hold (it restarted): a poll gets an error, on which the client
                // closes the connection and may start a new one; other requests are refused.
                await Write(env, operation == "poll" || operation == "reconnect" ? 200 : 400, "{\"E\":\"The connection is not known to the server.\"}");
                return;
            }

            if (connection.Token != token || connection.UserName != userName)
            {
                await Write(env, 403, "Unrecognized user identity. The user identity cannot change during an active SignalR connection.", "text/plain");
                return;
            }

            query.TryGetValue("transport", out var transport);

            if (transport != "longPolling")
            {
                await Write(env, 400, "Only the longPolling transport is supported.", "text/plain");
                return;
            }

            connection.LastSeen = DateTime.UtcNow;

            switch (operation)
            {
                case "connect":
                    foreach (var hubType in ConnectionHubs(query))
                    {
                        await CreateHub(hubType, connection, user, configuration).OnConnected();
                    }

                    var init = await connection.Poll(-1, TimeSpan.Zero);
                    init["S"] = 1;
                    await Write(env, 200, init.ToString(Formatting.None));
                    break;
                case "start":
                    await Write(env, 200, "{\"Response\":\"started\"}");
                    break;
                case "send":
                    var form = ParseForm(await new StreamReader((Stream)env["owin.RequestBody"], Encoding.UTF8).ReadToEndAsync());
                    var result = await Invoke(JObject.Parse(form["data"]), connection, user, configuration);
                    await Write(env, 200, result.ToString(Formatting.None));
                    break;
                case "abort":
                    _connections.TryRemove(connection.Id, out _);
                    connection.Abort();
                    env["owin.ResponseStatusCode"] = 200; // an empty answer: Mono's response stream refuses a zero-length write
                    break;
                default:
                    long.TryParse(query.TryGetValue("messageId", out var messageId) ? messageId : null, out var after);
                    var messages = await connection.Poll(after, PollTimeout);
                    connection.LastSeen = DateTime.UtcNow;
                    await Write(env, 200, messages.ToString(Formatting.None));
                    break;
            }
        }

        private string Negotiate(IDictionary<string, object> env, IDictionary<string, string> query, string userName)
        {
            var id = Guid.NewGuid().ToString("D");
            // The token is the plain id and user name joined by a colon, kept in this server's
            // table, unlike SignalR, which protects its token with the app's data protection
            // instead.
            var connection = new Connection(id, id + ":" + userName, userName);
            _connections[id] = connection;
            var configuration = GlobalHost.Configuration;

            return new JObject
            {
                ["Url"] = env.TryGetValue("owin.RequestPathBase", out var pathBase) ? (string)pathBase : "",
                ["ConnectionToken"] = connection.Token,
                ["ConnectionId"] = id,
                ["KeepAliveTimeout"] = null,
                ["DisconnectTimeout"] = configuration.DisconnectTimeout.TotalSeconds,
                ["ConnectionTimeout"] = PollTimeout.TotalSeconds,
                ["TryWebSockets"] = false,
                ["ProtocolVersion"] = query.TryGetValue("clientProtocol", out var protocol) ? protocol : "1.5",
                ["TransportConnectTimeout"] = configuration.TransportConnectTimeout.TotalSeconds,
                ["LongPollDelay"] = 0.0
            }.ToString(Formatting.None);
        }

        private async Task<JObject> Invoke(JObject request, Connection connection, IPrincipal user, HubConfiguration configuration)
        {
            var hubName = (string)request["H"];
            var methodName = (string)request["M"];
            var args = request["A"] as JArray ?? new JArray();
            var response = new JObject { ["I"] = request["I"] };

            try
            {
                var hubType = FindHub(hubName) ?? throw new InvalidOperationException($"'{hubName}' Hub could not be resolved.");
                var method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.GetBaseDefinition().DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object)
                        && string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count)
                    ?? throw new InvalidOperationException($"'{methodName}' method could not be resolved on hub '{hubName}' with {args.Count} argument(s).");
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType, _serializer)).ToArray();
                var hub = CreateHub(hubType, connection, user, configuration);
                var result = method.Invoke(hub, values);

                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }

                if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                {
                    response["R"] = result == null ? JValue.CreateNull() : JToken.FromObject(result, _serializer);
                }
            }
            catch (Exception e)
            {
                while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                {
                    e = e.InnerException;
                }

                response["E"] = configuration.EnableDetailedErrors ? e.Message : $"There was an error invoking Hub method '{hubName}.{methodName}'.";
            }

            return response;
        }

        private Hub CreateHub(Type hubType, Connection connection, IPrincipal user, HubConfiguration configuration)
        {
            // The hub instance is never disposed here, unlike SignalR, which disposes each hub
            // after the call it was made for.
            var hub = (Hub)(configuration.Resolver?.GetService(hubType) ?? Activator.CreateInstance(hubType));
            var context = new HubContext(this, NameOf(hubType), connection.Id);
            hub.Clients = (IHubCallerConnectionContext<object>)context.Clients;
            hub.Groups = context.Groups;
            hub.Context = new HubCallerContext(connection.Id, user);
            return hub;
        }

        private IEnumerable<Type> ConnectionHubs(IDictionary<string, string> query)
        {
            var data = query.TryGetValue("connectionData", out var d) && !string.IsNullOrEmpty(d) ? JArray.Parse(d) : new JArray();
            return data.Select(h => FindHub((string)h["Name"] ?? (string)h["name"])).Where(t => t != null).ToList();
        }

        /// <summary>
        /// A name not in the cache rebuilds it from every loaded assembly that references SignalR,
        /// and of two hubs with one name the first found wins, unlike SignalR, which builds its
        /// table once and throws on duplicate hub names.
        /// </summary>
        private Type FindHub(string hubName)
        {
            if (_hubs == null || !_hubs.ContainsKey(hubName ?? ""))
            {
                var signalR = typeof(Hub).Assembly.GetName().Name;
                _hubs = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == signalR))
                    .SelectMany(LoadableTypes)
                    .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(Hub)))
                    .GroupBy(NameOf, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            }

            return _hubs.TryGetValue(hubName ?? "", out var hubType) ? hubType : null;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private void Sweep()
        {
            // A connection is dropped only after the disconnect timeout plus a whole poll without
            // a request, 30 + 90 = 120 seconds with the defaults, and no hub hears of it, unlike
            // SignalR, which calls the hubs' OnDisconnected.
            var limit = DateTime.UtcNow - GlobalHost.Configuration.DisconnectTimeout - PollTimeout;

            foreach (var connection in _connections.Values.Where(c => c.LastSeen < limit))
            {
                _connections.TryRemove(connection.Id, out _);
                connection.Abort();
            }
        }

        private static Dictionary<string, string> ParseForm(string text)
        {
            return text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .GroupBy(pair => Decode(pair[0]))
                .ToDictionary(g => g.Key, g => g.First().Length > 1 ? Decode(g.First()[1]) : "");
        }

        private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

        private static async Task Write(IDictionary<string, object> env, int status, string body, string contentType = "application/json; charset=UTF-8")
        {
            env["owin.ResponseStatusCode"] = status;
            var headers = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
            headers["Content-Type"] = new[] { contentType };
            headers["Cache-Control"] = new[] { "no-cache" };
            var bytes = Encoding.UTF8.GetBytes(body);
            await ((Stream)env["owin.ResponseBody"]).WriteAsync(bytes, 0, bytes.Length);
        }
    }

    internal class Connection
    {
        private const int MessageBufferSize = 1000;
        private readonly HashSet<string> _groups = new HashSet<string>();
        private readonly List<KeyValuePair<long, JToken>> _messages = new List<KeyValuePair<long, JToken>>();
        private TaskCompletionSource<bool> _signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private long _lastId;
        private bool _aborted;

        public Connection(string id, string token, string userName)
        {
            Id = id;
            Token = token;
            UserName = userName;
            LastSeen = DateTime.UtcNow;
        }

        public string Id { get; }

        public string Token { get; }

        public string UserName { get; }

        public DateTime LastSeen { get; set; }

        public void AddGroup(string key)
        {
            lock (_groups) _groups.Add(key);
        }

        public void RemoveGroup(string key)
        {
            lock (_groups) _groups.Remove(key);
        }

        public bool InAnyGroup(IEnumerable<string> keys)
        {
            lock (_groups) return keys.Any(_groups.Contains);
        }

        public void Enqueue(JToken message)
        {
            lock (_messages)
            {
                _messages.Add(new KeyValuePair<long, JToken>(++_lastId, message));

                if (_messages.Count > MessageBufferSize)
                {
                    _messages.RemoveAt(0);
                }

                Release();
            }
        }

        public void Abort()
        {
            lock (_messages)
            {
                _aborted = true;
                Release();
            }
        }

        // Answers the messages after the one the client has (its messageId), waiting up to timeout for one to come;
        // a newer poll of the same connection releases an older one.
        public async Task<JObject> Poll(long after, TimeSpan timeout)
        {
            Task signal;

            lock (_messages)
            {
                _messages.RemoveAll(m => m.Key <= after);
                Release();
                signal = _signal.Task;

                if (_messages.Count > 0 || _aborted || timeout == TimeSpan.Zero)
                {
                    return Take();
                }
            }

            await Task.WhenAny(signal, Task.Delay(timeout));

            lock (_messages)
            {
                return Take();
            }
        }

        private JObject Take()
        {
            var response = new JObject { ["C"] = _lastId.ToString(), ["M"] = new JArray(_messages.Select(m => m.Value)) };

            if (_aborted)
            {
                response["D"] = 1;
            }

            return response;
        }

        private void Release()
        {
            var signal = _signal;
            _signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            signal.TrySetResult(true);
        }
    }
}
