/*
 * Exercises backup export and import, the server settings and the Swagger document against a site
 * that the fixture runs on port 18900. The backup and utilities controllers are built and called
 * in this process and read the site's SQLite database through the DataDirectory the constructor
 * sets; only the Swagger check goes over HTTP. Building an HttpContext starts System.Web, which
 * replaces the configuration system, so UseTheTestsConfig runs again after every such step.
 * Running in the "Site database" collection keeps these tests from repointing DataDirectory while
 * another class uses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http.Results;
using Gateway.Areas.Admin.Controllers;
using Gateway.Controllers.ApiControllers;
using Ionic.Zip;
using log4net;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlelin.Services;

namespace Gateway.Tests
{
    /// <summary>
    /// Backups and server settings, behind the licence check, so called in process over the database of a
    /// site the IIS stand-in started on 127.0.0.1:18900; the Swagger document through that host.
    /// </summary>
    [Collection("Site database")] // one at a time: each points the process-wide DataDirectory at its own site
    public class BackupTests : IClassFixture<BackupTests.Site>
    {
        /// <summary>
        /// The site is shared by all tests of this class through the Site class fixture.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public BackupTests(Site site)
        {
            _gateway = site.Gateway;
            // Connection strings that use DataDirectory now open this site's App_Data; the
            // trailing slash lets them append the file name.
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(_gateway.Site, "App_Data") + "/");
            // Restores the client configuration in case an earlier test's HttpContext switched it
            // to the web one.
            UseTheTestsConfig();
        }

        [Fact]
        public async Task BackupDownloadedWithItsPasswordRestoresTheDataAndMedia()
        {
            // A media file under the base directory's Files folder; it is deleted after the export
            // and expected back after the import.
            var media = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files", "clip.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(media));
            File.WriteAllText(media, "clip");
            // This user exists at export time. The user added after the export must be gone once
            // the backup is restored.
            _gateway.AddUser("kept@localhost", "Kept123!", 0, true);
            var service = new BackupService(Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager.GetHubContext("GatewayHub"));
            var controller = new BackupsController(service, LogManager.GetLogger(typeof(BackupTests)));

            // true with "secret" asks for a password-protected archive; the next block checks that
            // the database entry is encrypted.
            var response = await controller.GetBackupFileAsync(true, "secret");
            var archive = await response.Content.ReadAsByteArrayAsync();
            response.Dispose();
            _gateway.AddUser("later@localhost", "Later123!", 0, true);
            File.Delete(media);

            using (var zip = ZipFile.Read(new MemoryStream(archive)))
            {
                Assert.True(zip["Gateway.sqlite"].UsesEncryption);
            }

            // ImportDataFromBackupFile takes only the password, so the upload comes from
            // HttpContext.Current; each attempt gets its own posted request.
            HttpContext.Current = Upload(archive);
            // A wrong password must throw Ionic's BadPasswordException, and the import that
            // follows must still succeed.
            await Assert.ThrowsAsync<BadPasswordException>(() => controller.ImportDataFromBackupFile("wrong"));
            HttpContext.Current = Upload(archive);
            await controller.ImportDataFromBackupFile("secret");
            // Cleared so that later calls do not run under the fake request.
            HttpContext.Current = null;

            // Only the user present at export remains besides the administrator, which shows that
            // the database was replaced by the backup's copy.
            Assert.Equal(new[] { "kept@localhost" }, Users().Where(u => u != GatewayFixture.AdminEmail));
            Assert.Equal("clip", File.ReadAllText(media));
            await controller.ClearExportDirectory();
            // Passing ".." as the file name yields a folder path built from the export location,
            // and that folder must hold no files once it has been cleared.
            Assert.Empty(Directory.GetFiles(await service.GetFullPathToBackupExportFileAsync("..")));
        }

        [Fact]
        public void UpdateFileNamesAndSpacedeskVersionAreKeptByTheServerSettings()
        {
            // All three dependencies are null; the setting calls below succeed without them.
            var utils = new UtilsController(null, null, null);

            // The .msi name and the .apk name are kept apart: setting the second does not
            // overwrite the first, as the two getters below show.
            utils.SetUpdateFileName("client-2.4.msi");
            utils.SetUpdateFileName("agent-2.4.apk");
            utils.SetSpacedeskAPKVersion("1.0.7");

            // Each getter answers with an Ok result carrying a string; the cast throws if another
            // result type comes back.
            Assert.Equal("client-2.4.msi", ((OkNegotiatedContentResult<string>)utils.GetUpdateFileName()).Content);
            Assert.Equal("agent-2.4.apk", ((OkNegotiatedContentResult<string>)utils.GetUpdateApkFileName()).Content);
            Assert.Equal("1.0.7", ((OkNegotiatedContentResult<string>)utils.GetSpacedeskAPKVersion()).Content);
        }

        [Fact]
        public async Task SwaggerDocumentListsTheTokenOperationAndTheAuthorizationHeaderOutsideTheLicenceCheck()
        {
            // Uses the "desktopToken" grant type.
            var admin = await _gateway.PasswordGrant("desktopToken", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);

            var response = await _gateway.Get("swagger/docs/v1", "Bearer", (string)admin["access_token"]);
            var document = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.Equal("2.0", (string)document["swagger"]);
            // The /token operation must list exactly these three parameters, in this order.
            Assert.Equal(new[] { "grant_type", "username", "password" }, document["paths"]["/token"]["post"]["parameters"].Select(p => (string)p["name"]));
            var clear = document["paths"]["/api/Admin/backups"]["delete"];
            // The Authorization header is documented as a parameter of the operation.
            Assert.Contains(clear["parameters"], p => (string)p["name"] == "Authorization" && (string)p["in"] == "header");
            Assert.StartsWith("DELETE on the bare prefix clears the export folder", (string)clear["summary"]);
            // Requested without credentials, a document version that does not exist gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _gateway.Get("swagger/docs/v2")).StatusCode);
        }

        private System.Collections.Generic.List<string> Users()
        {
            // Opens the site's database file by its path rather than through DataDirectory.
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(_gateway.Site, "App_Data/Gateway.sqlite")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // Sorting by email makes the list comparison independent of insertion order.
                command.CommandText = "SELECT Email FROM AspNetUsers ORDER BY Email";
                using (var reader = command.ExecuteReader())
                {
                    var emails = new System.Collections.Generic.List<string>();
                    while (reader.Read())
                    {
                        emails.Add(reader.GetString(0));
                    }

                    return emails;
                }
            }
        }

        /// <summary>
        /// A request that posts the archive as a multipart form file, as the web client's import does.
        /// </summary>
        private static HttpContext Upload(byte[] archive)
        {
            // The boundary "b" matches the content type that PostRequest reports. The single part
            // is named "file" and carries the file name, and the body is head, then archive, then
            // tail.
            var head = Encoding.ASCII.GetBytes("--b\r\nContent-Disposition: form-data; name=\"file\"; filename=\"backup.zip\"\r\nContent-Type: application/zip\r\n\r\n");
            var tail = Encoding.ASCII.GetBytes("\r\n--b--\r\n");
            var context = new HttpContext(new PostRequest(head.Concat(archive).Concat(tail).ToArray()));
            // Constructing the HttpContext above started System.Web and swapped the configuration
            // system, so it is restored again here.
            UseTheTestsConfig();
            return context;
        }

        /// <summary>
        /// Starting System.Web's runtime (an HttpContext here or in another test) swaps Mono's config system for the
        /// web one, which finds no site in this process; the tests' own config keeps the database reachable.
        /// </summary>
        private static void UseTheTestsConfig()
        {
            // Passing true makes GetType throw if the type is missing. A client configuration
            // system is created through its non-public constructor and stored in
            // ConfigurationManager's private static field, so later reads use the test assembly's
            // .config.
            var client = Type.GetType("System.Configuration.ClientConfigurationSystem, System.Configuration", true);
            typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Activator.CreateInstance(client, true));
        }

        /// <summary>
        /// A worker request that hands System.Web a complete, preloaded POST body.
        /// </summary>
        private sealed class PostRequest : SimpleWorkerRequest
        {
            private readonly byte[] _body;

            /// <summary>
            /// Application virtual path "/", the base directory as physical path, the import route
            /// as page, an empty query, and discarded output.
            /// </summary>
            public PostRequest(byte[] body) : base("/", AppDomain.CurrentDomain.BaseDirectory, "api/Admin/backups/import-backup", "", new StringWriter())
            {
                _body = body;
            }

            public override string GetHttpVerbName() => "POST";

            /// <summary>
            /// Only the content type and content length headers are answered; every other known
            /// header is null.
            /// </summary>
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderContentType ? "multipart/form-data; boundary=b" : index == HeaderContentLength ? _body.Length.ToString() : null;

            public override byte[] GetPreloadedEntityBody() => _body;

            /// <summary>
            /// The whole body counts as preloaded, so System.Web reads nothing further.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;
        }

        public sealed class Site : IDisposable
        {
            /// <summary>
            /// The empty callback leaves the site as the fixture creates it; Dispose stops it once
            /// the class's tests are done.
            /// </summary>
            public GatewayFixture Gateway { get; } = new GatewayFixture(18900, site => { });

            public void Dispose() => Gateway.Dispose();
        }
    }
}
