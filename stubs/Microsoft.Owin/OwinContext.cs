// Stand-in for Katana's Microsoft.Owin (not served here): the typed views over the OWIN environment dictionary
// (context, request, response, headers, query and form collections, PathString) and OwinMiddleware.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        T Get<T>(string key);
    }

    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        string Method { get; }
        string Scheme { get; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        string QueryString { get; }
        IReadableStringCollection Query { get; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; }
        IPrincipal User { get; set; }
        T Get<T>(string key);
        Task<IFormCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        IHeaderDictionary Headers { get; }
        string ContentType { get; set; }
        Stream Body { get; }
        Task WriteAsync(string text);
        Task WriteAsync(byte[] data);
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(this);
            Response = new OwinResponse(this);
        }

        public IDictionary<string, object> Environment { get; }
        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }

        /// <summary>
        /// A stored value of another type gives the default here, unlike Katana, whose Get casts
        /// the value and throws InvalidCastException.
        /// </summary>
        public T Get<T>(string key) => Environment.TryGetValue(key, out object value) && value is T t ? t : default(T);
    }

    public class OwinRequest : IOwinRequest
    {
        const string FormKey = "Microsoft.Owin.Form#collection";

        public OwinRequest(IOwinContext context) { Context = context; }

        public IOwinContext Context { get; }
        public IDictionary<string, object> Environment => Context.Environment;
        public string Method => Get<string>("owin.RequestMethod");
        public string Scheme => Get<string>("owin.RequestScheme") ?? "http";
        public PathString PathBase { get => new PathString(Get<string>("owin.RequestPathBase") ?? ""); set => Environment["owin.RequestPathBase"] = value.Value ?? ""; }
        public PathString Path { get => new PathString(Get<string>("owin.RequestPath") ?? ""); set => Environment["owin.RequestPath"] = value.Value ?? ""; }
        public string QueryString => Get<string>("owin.RequestQueryString") ?? "";
        public IReadableStringCollection Query => new ReadableStringCollection(ReadableStringCollection.Parse(QueryString));
        public IHeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.RequestHeaders"));
        public Stream Body => Get<Stream>("owin.RequestBody");
        public IPrincipal User { get => Get<IPrincipal>("server.User"); set => Environment["server.User"] = value; }

        public Uri Uri
        {
            get
            {
                string host = Headers.Get("Host") ?? Get<string>("server.LocalIpAddress") + ":" + Get<string>("server.LocalPort");
                string query = QueryString.Length > 0 ? "?" + QueryString : "";
                return new Uri(Scheme + "://" + host + PathBase.Value + Path.Value + query);
            }
        }

        public T Get<T>(string key) => Context.Get<T>(key);

        // The body can be read once, so the form is kept in the environment for the next caller.
        public async Task<IFormCollection> ReadFormAsync()
        {
            if (Environment.TryGetValue(FormKey, out object cached)) return (IFormCollection)cached;
            string text = "";
            if (Body != null)
            {
                using (var reader = new StreamReader(Body, Encoding.UTF8, true, 4096, leaveOpen: true))
                    text = await reader.ReadToEndAsync();
                if (Body.CanSeek) Body.Position = 0; // what follows (Web API) can read the body again
            }
            var form = new FormCollection(ReadableStringCollection.Parse(text));
            Environment[FormKey] = form;
            return form;
        }
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IOwinContext context) { Context = context; }

        public IOwinContext Context { get; }
        public IDictionary<string, object> Environment => Context.Environment;
        public int StatusCode { get => Context.Get<int?>("owin.ResponseStatusCode") ?? 200; set => Environment["owin.ResponseStatusCode"] = value; }
        public IHeaderDictionary Headers => new HeaderDictionary(Context.Get<IDictionary<string, string[]>>("owin.ResponseHeaders"));
        public string ContentType { get => Headers["Content-Type"]; set => Headers["Content-Type"] = value; }
        public Stream Body => Context.Get<Stream>("owin.ResponseBody");

        public Task WriteAsync(string text) => WriteAsync(Encoding.UTF8.GetBytes(text));

        public Task WriteAsync(byte[] data) => Body.WriteAsync(data, 0, data.Length);
    }

    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        string this[string key] { get; }
        string Get(string key);
    }

    public interface IFormCollection : IReadableStringCollection { }

    public class ReadableStringCollection : IReadableStringCollection
    {
        readonly IDictionary<string, string[]> store;

        public ReadableStringCollection(IDictionary<string, string[]> store) { this.store = store; }

        public string this[string key] => Get(key);

        // several values of one key come back joined with commas
        public string Get(string key) => store.TryGetValue(key, out string[] values) ? string.Join(",", values) : null;

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => store.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // "a=1&b=x+y" (query string or form-urlencoded body)
        internal static IDictionary<string, string[]> Parse(string text)
        {
            var pairs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in text.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string name = Unescape(eq < 0 ? part : part.Substring(0, eq)), value = eq < 0 ? "" : Unescape(part.Substring(eq + 1));
                if (!pairs.TryGetValue(name, out List<string> list)) pairs[name] = list = new List<string>();
                list.Add(value);
            }
            return pairs.ToDictionary(p => p.Key, p => p.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    public class FormCollection : ReadableStringCollection, IFormCollection
    {
        public FormCollection(IDictionary<string, string[]> store) : base(store) { }
    }

    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
    }

    // Request or response headers: the environment's case-insensitive name -> values dictionary.
    public class HeaderDictionary : IHeaderDictionary
    {
        readonly IDictionary<string, string[]> store;

        public HeaderDictionary(IDictionary<string, string[]> store) { this.store = store; }

        /// <summary>
        /// Setting null stores a one-element array holding null, unlike Katana, which removes the
        /// header when the value is null or blank.
        /// </summary>
        public string this[string key] { get => Get(key); set => store[key] = new[] { value }; }
        string[] IDictionary<string, string[]>.this[string key] { get => store[key]; set => store[key] = value; }

        public string Get(string key) => store.TryGetValue(key, out string[] values) ? string.Join(",", values) : null;

        public ICollection<string> Keys => store.Keys;
        public ICollection<string[]> Values => store.Values;
        public int Count => store.Count;
        public bool IsReadOnly => store.IsReadOnly;
        public void Add(string key, string[] value) => store.Add(key, value);
        public bool ContainsKey(string key) => store.ContainsKey(key);
        public bool Remove(string key) => store.Remove(key);
        public bool TryGetValue(string key, out string[] value) => store.TryGetValue(key, out value);
        public void Add(KeyValuePair<string, string[]> item) => store.Add(item);
        public void Clear() => store.Clear();
        public bool Contains(KeyValuePair<string, string[]> item) => store.Contains(item);
        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) => store.CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<string, string[]> item) => store.Remove(item);
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => store.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A request path or path base: empty or starting with '/'; compared case-insensitively.
    public struct PathString : IEquatable<PathString>
    {
        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/') throw new ArgumentException("The path must start with '/'.", nameof(value));
            Value = value;
        }

        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);

        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            string value = Value ?? "", start = other.Value ?? "";
            if (value.StartsWith(start, StringComparison.OrdinalIgnoreCase) && (value.Length == start.Length || value[start.Length] == '/'))
            {
                remaining = new PathString(value.Substring(start.Length));
                return true;
            }
            remaining = default(PathString);
            return false;
        }

        public PathString Add(PathString other) => new PathString(Value + other.Value);

        public bool Equals(PathString other) => string.Equals(Value ?? "", other.Value ?? "", StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is PathString other && Equals(other);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? "");
        public static bool operator ==(PathString left, PathString right) => left.Equals(right);
        public static bool operator !=(PathString left, PathString right) => !left.Equals(right);
        /// <summary>
        /// This gives the raw path, unlike Katana, whose ToString gives the escaped URI component.
        /// </summary>
        public override string ToString() => Value ?? "";
    }

    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next) { Next = next; }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType) { StartupType = startupType; }

        public Type StartupType { get; }
    }
}
