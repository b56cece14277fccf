// Stand-in for IIS / IIS Express (not to be had here): serves one ASP.NET (System.Web) site with Mono's own
// System.Web runtime behind System.Net.HttpListener, one thread per request.
// usage: MONO_IOMAP=all mono AspNetHost.exe <site-dir> <port>   (binds 127.0.0.1:<port> and localhost:<port> only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.Win32.SafeHandles;

namespace AspNetHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: mono AspNetHost.exe <site-dir> <port>");
                Environment.Exit(2);
                return;
            }
            string site = Path.GetFullPath(args[0]).TrimEnd('/') + "/";
            string temp = Path.Combine(Path.GetTempPath(), Environment.UserName + "-aspnet-host-" + port);
            while (true) // System.Web unloads the app domain when Web.config or bin/ change: build a new one
            {
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
                Directory.CreateDirectory(temp);
                Host host = CreateHost(site, temp);
                host.Start(port);
                Console.WriteLine("serving " + site + " on http://127.0.0.1:" + port + "/");
                try { while (host.Alive()) Thread.Sleep(250); } catch (Exception) { }
                Console.WriteLine("application domain unloaded, restarting");
            }
        }

        // What ApplicationHost.CreateApplicationHost does, except that this exe is loaded into the new domain by path
        // (CreateApplicationHost loads the host type by name, from bin/ or the GAC only).
        static Host CreateHost(string site, string temp)
        {
            string id = "aspnet-host-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string config = Path.Combine(site, "web.config");
            foreach (string name in new[] { "Web.config", "Web.Config" })
                if (File.Exists(Path.Combine(site, name))) config = Path.Combine(site, name);
            var setup = new AppDomainSetup
            {
                ApplicationBase = site, ConfigurationFile = config, PrivateBinPath = Path.Combine(site, "bin"),
                PrivateBinPathProbe = "*", DisallowCodeDownload = true, ApplicationName = id, DynamicBase = temp, CachePath = temp,
            };
            Directory.CreateDirectory(setup.DynamicBase); // Mono's setter appended a hash of ApplicationName
            AppDomain domain = AppDomain.CreateDomain(id, null, setup);
            var data = new Dictionary<string, string>
            {
                [".appDomain"] = "*", [".appPath"] = site, [".appVPath"] = "/", [".appId"] = id, [".domainId"] = id,
                [".hostingVirtualPath"] = "/", [".hostingInstallDir"] = Path.GetDirectoryName(typeof(object).Assembly.Location),
                ["DataDirectory"] = Path.Combine(site, "App_Data"), [".:!MonoAspNetHostedApp!:."] = "yes", // Mono: read Web.config
            };
            foreach (var kv in data) domain.SetData(kv.Key, kv.Value);
            return (Host)domain.CreateInstanceFromAndUnwrap(typeof(Host).Assembly.Location, typeof(Host).FullName);
        }
    }

    // Lives in the application's domain: owns the listener and feeds System.Web.
    public sealed class Host : MarshalByRefObject
    {
        HttpListener listener;
        public override object InitializeLifetimeService() => null; // no remoting lease expiry
        public bool Alive() => true;

        public void Start(int port)
        {
            // the rest of CreateApplicationHost: HostingEnvironment.IsHosted = true, shadow-copy bin/
            typeof(ApplicationHost).GetMethod("SetHostingEnvironment", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            HttpApplication.RegisterModule(typeof(FlowHttpContextModule));
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => listener.Abort(); // free the port; drop in-flight requests
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { if (listener.IsListening) continue; return; }
                // Mono's HttpApplication blocks the calling thread until the request ends (even while an async
                // module waits), so each request gets its own thread instead of a thread-pool thread.
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        static void Serve(HttpListenerContext c)
        {
            try { HttpRuntime.ProcessRequest(new WorkerRequest(c)); } // returns when the request is done (or queued)
            catch (Exception e) // an exception escaping this thread would kill the process
            {
                if (!(e is ThreadAbortException)) Console.Error.WriteLine(e); // aborts come from app-domain unloads
                c.Response.Abort();
            }
        }
    }

    sealed class WorkerRequest : HttpWorkerRequest
    {
        readonly HttpListenerRequest rq;
        readonly HttpListenerResponse rs;
        readonly string path, query, filePath, pathInfo = "";
        readonly Stream body;
        int finished;

        public WorkerRequest(HttpListenerContext c)
        {
            rq = c.Request; rs = c.Response;
            rs.StatusCode = 503; // until System.Web sends one: a request cut by an app-domain unload ends as 503, not as an empty 200
            path = Uri.UnescapeDataString(rq.Url.AbsolutePath);
            int q = rq.RawUrl.IndexOf('?');
            query = q < 0 ? "" : rq.RawUrl.Substring(q + 1);
            filePath = path; // "/x.asmx/Op" -> file path "/x.asmx" + path info "/Op", as IIS does for existing files
            for (int i = 0; (i = path.IndexOf('/', i + 1)) > 0;)
                if (File.Exists(MapPath(path.Substring(0, i)))) { filePath = path.Substring(0, i); pathInfo = path.Substring(i); break; }
            body = rq.InputStream;
            if (rq.HasEntityBody && rq.ContentLength64 < 0) // chunked upload: System.Web only reads Content-Length bytes
            {
                var ms = new MemoryStream(); body.CopyTo(ms); ms.Position = 0; body = ms;
            }
        }

        // request line and connection
        public override string GetHttpVerbName() => rq.HttpMethod;
        public override string GetHttpVersion() => "HTTP/" + rq.ProtocolVersion.ToString(2);
        public override string GetUriPath() => path;
        public override string GetFilePath() => filePath; // Mono's default is null
        public override string GetPathInfo() => pathInfo;
        public override string GetQueryString() => query;
        public override string GetRawUrl() => rq.RawUrl;
        public override string GetRemoteAddress() => rq.RemoteEndPoint.Address.ToString();
        public override int GetRemotePort() => rq.RemoteEndPoint.Port;
        public override string GetLocalAddress() => rq.LocalEndPoint.Address.ToString();
        public override int GetLocalPort() => rq.LocalEndPoint.Port;
        public override string GetServerName() => rq.Url.Host;
        // "CGI..." stops Mono's HttpResponse from writing its own chunked framing on HTTP/1.1 (HttpListener chunks)
        public override string GetServerVariable(string name) => name == "GATEWAY_INTERFACE" ? "CGI/1.1" : null;

        // paths
        public override string GetAppPath() => HttpRuntime.AppDomainAppVirtualPath;
        public override string GetAppPathTranslated() => HttpRuntime.AppDomainAppPath;
        public override string GetFilePathTranslated() => MapPath(filePath);
        public override string MapPath(string virtualPath)
        {
            string root = HttpRuntime.AppDomainAppPath;
            string full = Path.GetFullPath(Path.Combine(root, virtualPath.TrimStart('/')));
            return (full + "/").StartsWith(root, StringComparison.Ordinal) ? full : null; // never outside the site
        }

        // request headers and body
        public override string GetKnownRequestHeader(int index) =>
            index == HeaderContentLength && body is MemoryStream ? body.Length.ToString() : rq.Headers[GetKnownRequestHeaderName(index)];
        public override string GetUnknownRequestHeader(string name) => rq.Headers[name];
        public override string[][] GetUnknownRequestHeaders()
        {
            var list = new List<string[]>();
            foreach (string name in rq.Headers.AllKeys)
                if (GetKnownRequestHeaderIndex(name) < 0) list.Add(new[] { name, rq.Headers[name] });
            return list.ToArray();
        }
        public override int ReadEntityBody(byte[] buffer, int size) => body.Read(buffer, 0, size);
        public override int ReadEntityBody(byte[] buffer, int offset, int size) => body.Read(buffer, offset, size);

        // response
        public override void SendStatus(int statusCode, string statusDescription)
        {
            rs.StatusCode = statusCode; rs.StatusDescription = statusDescription;
        }
        public override void SendKnownResponseHeader(int index, string value) =>
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        public override void SendUnknownResponseHeader(string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "content-length": rs.ContentLength64 = long.Parse(value); break;
                case "content-type": rs.ContentType = value; break;
                case "connection": if (value.Equals("close", StringComparison.OrdinalIgnoreCase)) rs.KeepAlive = false; break;
                case "transfer-encoding": case "keep-alive": break; // HttpListener frames the body itself
                default: rs.AppendHeader(name, value); break;
            }
        }
        public override void SendResponseFromMemory(byte[] data, int length)
        {
            if (length > 0) rs.OutputStream.Write(data, 0, length);
        }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var f = File.OpenRead(filename)) SendFile(f, offset, length);
        }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var f = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read)) SendFile(f, offset, length);
        }
        void SendFile(Stream f, long offset, long length)
        {
            f.Seek(offset, SeekOrigin.Begin);
            var buf = new byte[65536];
            for (int n; length > 0 && (n = f.Read(buf, 0, (int)Math.Min(buf.Length, length))) > 0; length -= n)
                rs.OutputStream.Write(buf, 0, n);
        }
        public override void FlushResponse(bool finalFlush) { } // HttpListener writes through
        public override void EndOfRequest() => Finish();       // normal end of the pipeline
        public override void CloseConnection() => Finish();    // HttpRuntime's error paths end with this
        void Finish()
        {
            if (Interlocked.Exchange(ref finished, 1) == 0) try { rs.Close(); } catch (Exception) { }
        }
    }

    // Mono keeps HttpContext.Current in the non-flowing CallContext slot "c" (and has no AspNetSynchronizationContext),
    // so it is null after an await, where IIS keeps it. As logical call-context data it flows with the ExecutionContext
    // into continuations. Mono's HttpApplication.Start re-sets the slot, hence the pipeline events.
    public sealed class FlowHttpContextModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            EventHandler flow = (s, e) => CallContext.LogicalSetData("c", ((HttpApplication)s).Context);
            app.BeginRequest += flow; app.PostAuthenticateRequest += flow; app.PreRequestHandlerExecute += flow;
        }
        public void Dispose() { }
    }
}
