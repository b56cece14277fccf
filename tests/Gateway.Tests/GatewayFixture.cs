/*
 * Starts a copy of the Gateway site as a separate Mono process and waits until it answers over
 * HTTP, giving tests a client and helpers for token, GET and user requests. The site is copied
 * into a unique temp folder without its database, so the site's first start creates it, and a hook
 * may alter the copy before the host starts. Users can then be written directly into that
 * database. Disposal kills the host before deleting the folder. A collection definition lets every
 * test in it share one running site.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

// The Gateway's services called in process share one DataDirectory per test process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gateway.Tests
{
    /// <summary>
    /// The Gateway as it is started: a copy of the site (005_Gateway/src with its bin/, no database) served by the
    /// IIS stand-in on 127.0.0.1:18510 (or the port given, with the copy prepared first). The database is made by the
    /// site's first start.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        /// <summary>
        /// The account the tests sign in with through the password grant.
        /// </summary>
        public const string AdminEmail = "admin@localhost";
        public const string AdminPassword = "Admin123!";
        private readonly Process _host;
        private readonly string _work;

        /// <summary>
        /// The default fixture serves on 18510 and leaves the copied site unchanged.
        /// </summary>
        public GatewayFixture() : this(18510, site => { })
        {
        }

        protected internal GatewayFixture(int port, Action<string> prepareSite)
        {
            // The repository root lies five levels above the test output directory.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            _work = Path.Combine(Path.GetTempPath(), "gateway-tests-" + Guid.NewGuid().ToString("N"));
            Site = Path.Combine(_work, "site");
            CopySite(Path.Combine(root, "005_Gateway/src"), Site);
            // Deleting the copied database makes the site create a fresh one on its first start.
            File.Delete(Path.Combine(Site, "App_Data/Gateway.sqlite"));
            // Runs before the host is launched, so any change made to the copy is seen at start.
            prepareSite(Site);

            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(root, "stubs/AspNetHost/bin/Debug/net48/AspNetHost.exe")}\" \"{Site}\" {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Makes Mono match file paths without regard to case, as the site expects from a
            // Windows file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The host's temp files go under the work folder and are removed with it.
            start.EnvironmentVariables["TMPDIR"] = _work;
            _host = Process.Start(start);
            // Empty handlers still drain the redirected output, so the host never blocks on a full
            // pipe.
            _host.OutputDataReceived += (s, e) => { };
            _host.ErrorDataReceived += (s, e) => { };
            _host.BeginOutputReadLine();
            _host.BeginErrorReadLine();

            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(120) };
            var deadline = DateTime.Now.AddSeconds(120);
            while (true)
            {
                try
                {
                    // Polls the root until it answers with a success code; a refused connection
                    // surfaces from Result as an AggregateException.
                    if (Client.GetAsync("").Result.IsSuccessStatusCode)
                    {
                        break;
                    }
                }
                catch (AggregateException) when (DateTime.Now < deadline && !_host.HasExited)
                {
                }

                Thread.Sleep(200);
            }
        }

        public HttpClient Client { get; }

        public string Site { get; }

        public Task<HttpResponseMessage> PostToken(string endpoint, params (string Name, string Value)[] form)
        {
            // A list rather than a dictionary keeps the fields in order and allows repeated names.
            var fields = new List<KeyValuePair<string, string>>();
            foreach (var (name, value) in form)
            {
                fields.Add(new KeyValuePair<string, string>(name, value));
            }

            return Client.PostAsync(endpoint, new FormUrlEncodedContent(fields));
        }

        public async Task<JObject> PasswordGrant(string endpoint, string userName, string password)
        {
            var response = await PostToken(endpoint, ("grant_type", "password"), ("username", userName), ("password", password));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public async Task<HttpResponseMessage> Get(string path, string scheme = null, string credentials = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (scheme != null)
            {
                // Added without validation, so malformed schemes or credentials reach the site
                // exactly as given.
                request.Headers.TryAddWithoutValidation("Authorization", scheme + " " + credentials);
            }

            return await Client.SendAsync(request);
        }

        /// <summary>
        /// Adds a user to the site's database, as the account management would (once: an e-mail already there stays).
        /// </summary>
        public void AddUser(string email, string password, int accountStatus, bool isActive)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(Site, "App_Data/Gateway.sqlite")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // INSERT OR IGNORE skips the row on a constraint conflict instead of failing; the
                // user name is the e-mail.
                command.CommandText = "INSERT OR IGNORE INTO AspNetUsers (Id, UserName, Email, EmailConfirmed, PasswordHash, AccountStatus, IsActive, LastPasswordUpdateDate) " +
                                      "VALUES (@id, @email, @email, 1, @hash, @status, @active, @date)";
                command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("@email", email);
                // Hashed with the Identity PasswordHasher so the site can verify the password at
                // sign-in.
                command.Parameters.AddWithValue("@hash", new PasswordHasher().HashPassword(password));
                command.Parameters.AddWithValue("@status", accountStatus);
                command.Parameters.AddWithValue("@active", isActive);
                command.Parameters.AddWithValue("@date", DateTime.Now);
                command.ExecuteNonQuery();
            }
        }

        public virtual void Dispose()
        {
            Client.Dispose();
            // The host is killed first so it releases the site's files before the folder is
            // deleted.
            if (!_host.HasExited)
            {
                _host.Kill();
                _host.WaitForExit(10000);
            }

            try
            {
                Directory.Delete(_work, true);
            }
            catch (IOException)
            {
            }
        }

        private static void CopySite(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }

            foreach (var directory in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(directory);
                // Four named subfolders are skipped; the rest of the tree is copied recursively.
                if (name != "obj" && name != "Zenlelin" && name != "Files" && name != "Content")
                {
                    CopySite(directory, Path.Combine(target, name));
                }
            }
        }
    }

    /// <summary>
    /// Test classes marked with the Gateway collection share one fixture and so one running site.
    /// </summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
