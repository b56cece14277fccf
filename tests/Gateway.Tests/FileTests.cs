/*
 * Tests the media library by building FileController in this process for a given user, with a
 * System.Web request that supplies the host and maps paths into the folder of a site that the
 * fixture runs on port 18880. Uploads go in as multipart content, and the tests then read back
 * recent files, downloads, previews, conversions and the agent package, using ffmpeg to make small
 * test videos. Controller sets HttpContext.Current only while it builds the controller and then
 * clears it, and DownloadAgent sets it again only around its own call. The rest of each test
 * therefore reads the test process's configuration. WebSettings, a module initializer, prepares
 * the configuration that System.Web reads once it starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Http.Results;
using Gateway.Controllers.ApiControllers;
using log4net;
using Xunit;
using Zenlelin.Infrastructure;
using FileEntity = Zenlelin.Domain.Core.Entities.File;

namespace Gateway.Tests
{
    /// <summary>
    /// The media library. api/File sits behind the licence check (423 on a fresh install), so the controller
    /// is called in process over the site's database and Files folder, as the site would make it for a request; the
    /// site is laid out as installed (Web.Server under Monitors AnyWhere) and ffmpeg is Debian's.
    /// </summary>
    [Collection("Site database")]
    public class FileTests : IClassFixture<FileTests.Site>
    {
        private readonly GatewayFixture _gateway;
        /// <summary>
        /// The context that Controller built most recently; DownloadAgent puts it back as the
        /// current context during its call.
        /// </summary>
        private HttpContext _context;

        public FileTests(Site site)
        {
            _gateway = site.Gateway;
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(_gateway.Site, "App_Data") + "/");
            // Code that reads APP_CONTEXT_BASE_DIRECTORY sees the installed layout inside the site
            // folder.
            AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(_gateway.Site, "Monitors AnyWhere", "Web.Server") + "/");
        }

        [Fact]
        public async Task UploadedFileIsRecentAndDownloadedAsItWasSent()
        {
            var bytes = new byte[] { 1, 2, 3, 4, 5 };
            var token = await _gateway.PasswordGrant("desktopToken", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword);
            // Over HTTP the same route answers 423, which is why the controller is called
            // directly.
            Assert.Equal(423, (int)(await _gateway.Get("api/File/GetRecentFiles?Count=5", "Bearer", (string)token["access_token"])).StatusCode);

            // The extra form field "00:01:30" is stored as a Duration of 90 seconds.
            var file = await Upload("recent-user", "notes.txt", bytes, ("AudioFileDuration", "00:01:30"));

            var recent = (OkNegotiatedContentResult<IEnumerable<FileEntity>>)await Controller("recent-user").GetRecentFiles(5);
            Assert.Equal(new[] { "notes.txt" }, recent.Content.Select(f => f.Title));
            Assert.Equal(TimeSpan.FromSeconds(90), recent.Content.Single().Duration);
            var download = await Controller("recent-user").GetFile(file.Id);
            Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
            // The download name is the title's stem, "___", the file id and the extension, so
            // "notes.txt" becomes "notes___<id>.txt".
            Assert.Equal("notes___" + file.Id + ".txt", download.Content.Headers.ContentDisposition.FileName);
        }

        [Fact]
        public async Task VideoPreviewIsAJpegTakenFromTheVideo()
        {
            var video = await Upload("video-user", "clip.mp4", MakeVideo());

            // true asks for the preview rather than the file itself.
            var preview = await Controller("video-user").GetFile(video.Id, true);

            // The preview name follows the stored-name pattern with "_preview.jpg" added.
            Assert.Equal("clip___" + video.Id + "_preview.jpg", preview.Content.Headers.ContentDisposition.FileName);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await preview.Content.ReadAsByteArrayAsync()).Take(2));
            // A video outside Files: its row is inserted directly with SharedDirectoryPath, so the
            // preview must be taken from the shared folder.
            var shared = Directory.CreateDirectory(Path.Combine(_gateway.Site, "Shared")).FullName;
            File.WriteAllBytes(Path.Combine(shared, "hall.mp4"), MakeVideo());
            await new UnitOfWork().FilesRepository.AddAsync(new FileEntity { Id = "shared-video", UserId = "video-user", Title = "hall.mp4", FileName = "hall.mp4", SharedDirectoryPath = shared });
            var sharedPreview = await Controller("video-user").GetFile("shared-video", true);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await sharedPreview.Content.ReadAsByteArrayAsync()).Take(2));
        }

        [Fact]
        public async Task Mp4IsConvertedToAWebmFileOfTheLibrary()
        {
            var video = await Upload("webm-user", "movie.mp4", MakeVideo());

            // The conversion takes ids and returns the new file entities.
            var converted = (OkNegotiatedContentResult<List<FileEntity>>)await Controller("webm-user").ConvertMP4ToWebmAsync(new[] { video.Id }, CancellationToken.None);

            var webm = converted.Content.Single();
            // The stored .webm is named by the same stem, "___" and id pattern, and its title is
            // that file name.
            Assert.Equal("movie___" + video.Id + ".webm", webm.FileName);
            Assert.Equal(webm.FileName, (await new UnitOfWork().FilesRepository.GetOneAsync(webm.Id)).Title);
            // An empty list of ids gives BadRequest.
            Assert.IsType<BadRequestErrorMessageResult>(await Controller("webm-user").ConvertMP4ToWebmAsync(new string[0], CancellationToken.None));
        }

        [Fact]
        public async Task CanceledConversionStoresNothingAndLeavesOtherConversionsRunning()
        {
            var video = await Upload("cancel-user", "movie.mp4", MakeVideo());
            // An unrelated ffmpeg process stands for another conversion: -re reads in real time,
            // so it runs for about 60 seconds.
            using (var other = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -re -f lavfi -i testsrc -t 60 -f null -") { UseShellExecute = false }))
            {
                // The token is already canceled when the conversion starts.
                var canceled = await Controller("cancel-user").ConvertMP4ToWebmAsync(new[] { video.Id }, new CancellationToken(true));

                // The result message equals the default message of OperationCanceledException.
                Assert.Equal(new OperationCanceledException().Message, ((BadRequestErrorMessageResult)canceled).Message);
                // The other ffmpeg process is still running after 500 ms, so cancellation did not
                // end it.
                Assert.False(other.WaitForExit(500));
                other.Kill();
            }

            // Only the original upload is listed, so no converted file was stored.
            Assert.Single(((OkNegotiatedContentResult<IEnumerable<FileEntity>>)await Controller("cancel-user").GetRecentFiles(5)).Content);
        }

        [Fact]
        public async Task PresentationIsNotConvertedWithoutTheRenderersLicenceKey()
        {
            // A two-byte body stored under a .pptx name.
            var presentation = await Upload("slides-user", "deck.pptx", new byte[] { 0x50, 0x4B });

            var converted = await Controller("slides-user").ConvertPresentationToImagesAsync(presentation.Id, false, CancellationToken.None);

            Assert.IsType<BadRequestErrorMessageResult>(converted);
            // The failed conversion adds no files to the library.
            Assert.Single(((OkNegotiatedContentResult<IEnumerable<FileEntity>>)await Controller("slides-user").GetRecentFiles(5)).Content);
        }

        [Fact]
        public async Task AgentDownloadCarriesAConfigPointingAtTheGatewayItCameFrom()
        {
            var bin = Path.Combine(_gateway.Site, "bin");
            // Before the agent files exist in bin, the download is 404.
            Assert.Equal(HttpStatusCode.NotFound, DownloadAgent("127.0.0.1:18881").StatusCode);
            File.WriteAllBytes(Path.Combine(bin, "AldeLix.exe"), new byte[] { 0x4D, 0x5A });
            // The config holds a GatewayIp value that the download must replace.
            File.WriteAllText(Path.Combine(bin, "AldeLix.exe.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"GatewayIp\" value=\"192.0.2.1\" /></appSettings></configuration>");

            // For "localhost:18881" the packed config must name host "localhost", port 18881 and
            // no HTTPS, because the request is not secure.
            var download = DownloadAgent("localhost:18881");

            using (var zip = new ZipArchive(await download.Content.ReadAsStreamAsync()))
            {
                // The archive holds exactly the executable and its config.
                Assert.Equal(new[] { "AldeLix.exe", "AldeLix.exe.config" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                var config = new StreamReader(zip.GetEntry("AldeLix.exe.config").Open()).ReadToEnd();
                Assert.Contains("key=\"GatewayIp\" value=\"localhost\"", config);
                Assert.Contains("key=\"GatewayPort\" value=\"18881\"", config);
                Assert.Contains("key=\"UseHttpsConnection\" value=\"False\"", config);
            }
        }

        [Fact]
        public async Task UnknownOrVanishedFilesAreNotFoundAndOnlyZipArchivesAreTakenAsSuch()
        {
            var file = await Upload("missing-user", "gone.txt", new byte[] { 7 });
            // The database row stays, but the stored file behind it is removed.
            File.Delete(Path.Combine(_gateway.Site, "Files", file.FileName));

            // A vanished file and an unknown id both give 404.
            Assert.Equal(HttpStatusCode.NotFound, (await Controller("missing-user").GetFile(file.Id)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Controller("missing-user").GetFile("no-such-id")).StatusCode);
            // Both uploads hold the same single byte, so only the name decides: ".rar" is refused,
            // while ".zip" is saved and its path is returned.
            var notZip = await Controller("missing-user", Multipart("archive.rar", new byte[] { 1 })).UploadZipFile();
            Assert.Equal("Incorrect file format", ((BadRequestErrorMessageResult)notZip).Message);
            var zip = (OkNegotiatedContentResult<string>)await Controller("missing-user", Multipart("media.zip", new byte[] { 1 })).UploadZipFile();
            Assert.True(File.Exists(zip.Content));
        }

        [Fact]
        public async Task AgentLogsLeaveTheLibrarysFilesAlone()
        {
            var file = await Upload("logs-user", "aldelix.log", new byte[] { 1 });

            // The agent sends a file with the same name as a library file.
            Assert.IsType<OkResult>(await Controller("logs-user", Multipart(file.FileName, new byte[] { 2 })).GetFileFromAgent());

            // The library file still holds its original byte.
            Assert.Equal(new byte[] { 1 }, await (await Controller("logs-user").GetFile(file.Id)).Content.ReadAsByteArrayAsync());
        }

        [Theory]
        [InlineData(@"C:\Media\Clips", true)]
        [InlineData(@"\\server\share", true)]
        [InlineData(@"C:\Media\clip.mp4", false)]
        [InlineData("/srv/media", false)]
        public async Task OnlyWindowsFolderPathsAreDirectories(string path, bool isDirectory)
        {
            // The answer comes from the path text alone: a folder-like Windows or UNC path gives
            // true, while a path with an extension or a Unix path gives false.
            var result = (OkNegotiatedContentResult<bool>)await Controller("any-user").IsDirectory(path);

            Assert.Equal(isDirectory, result.Content);
        }

        private async Task<FileEntity> Upload(string userId, string name, byte[] bytes, params (string Name, string Value)[] fields)
        {
            // IsType fails the test unless the upload answers Ok with the new file entity.
            var result = await Controller(userId, Multipart(name, bytes, fields)).UploadFile();
            return Assert.IsType<OkNegotiatedContentResult<FileEntity>>(result).Content;
        }

        private static MultipartFormDataContent Multipart(string name, byte[] bytes, params (string Name, string Value)[] fields)
        {
            // The file part is named "file" and carries the given file name.
            var content = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };
            foreach (var (field, value) in fields)
            {
                // Extra fields are sent as plain string parts.
                content.Add(new StringContent(value), field);
            }

            return content;
        }

        /// <summary>
        /// The controller as the site makes it for a request to the given host from the signed-in user.
        /// </summary>
        private FileController Controller(string userId, HttpContent content = null, string host = "127.0.0.1:18880")
        {
            // The identity carries only the UserId claim; giving it an authentication type makes
            // it count as signed in.
            var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("UserId", userId) }, "Bearer"));
            // A new context for every controller, replacing _context.
            _context = new HttpContext(new Worker(_gateway.Site, host)) { User = user };
            HttpContext.Current = _context;
            // The host given here decides the request's absolute URL.
            var request = new HttpRequestMessage(HttpMethod.Post, $"http://{host}/api/File") { Content = content };
            // Web API's result types and response creation read the configuration from the
            // request.
            request.SetConfiguration(new HttpConfiguration());
            // A real SignalR hub context, with no clients connected in these tests.
            var hub = Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager.GetHubContext("GatewayHub");
            var controller = new FileController(new UnitOfWork(), LogManager.GetLogger(typeof(FileTests)), new MonitorTests.User(userId), hub) { Request = request, User = user };

            // Outside the request the test's own configuration (its database) is read, not the site's.
            HttpContext.Current = null;
            return controller;
        }

        private HttpResponseMessage DownloadAgent(string host)
        {
            var controller = Controller("agent-user", null, host);
            // DownloadAgent reads the request from HttpContext.Current. The finally block clears
            // it again even if the call throws.
            HttpContext.Current = _context;
            try
            {
                return controller.DownloadAgent();
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        private byte[] MakeVideo()
        {
            // A unique name in the site folder, so calls never overwrite each other's videos.
            var video = Path.Combine(_gateway.Site, Guid.NewGuid().ToString("N") + ".mp4");
            // A 3-second, 64x48 test pattern at 5 frames per second; -nostdin keeps ffmpeg from
            // reading input.
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-nostdin -loglevel error -f lavfi -i testsrc=duration=3:size=64x48:rate=5 -pix_fmt yuv420p \"{video}\"") { UseShellExecute = false }))
            {
                // Waiting for exit ensures the file is complete before it is read; the exit code
                // is not checked.
                ffmpeg.WaitForExit();
            }

            return File.ReadAllBytes(video);
        }

        /// <summary>
        /// A request to the site as IIS hands it to ASP.NET: its host, and the site's paths.
        /// </summary>
        private sealed class Worker : SimpleWorkerRequest
        {
            private readonly string _site;
            private readonly string _host;

            public Worker(string site, string host) : base("/", site, "api/File", "", TextWriter.Null)
            {
                _site = site;
                _host = host;
            }

            /// <summary>
            /// Virtual paths map into the site folder, so "/Files/x" becomes &lt;site&gt;/Files/x.
            /// </summary>
            public override string MapPath(string virtualPath) => Path.Combine(_site, virtualPath.TrimStart('/'));

            /// <summary>
            /// The host must include a port: the name is taken before the colon, and GetLocalPort
            /// parses the part after it.
            /// </summary>
            public override string GetServerName() => _host.Split(':')[0];

            public override int GetLocalPort() => int.Parse(_host.Split(':')[1]);

            /// <summary>
            /// The Host header is answered with the given host; other headers fall back to the base
            /// class.
            /// </summary>
            public override string GetKnownRequestHeader(int index) => index == HeaderHost ? _host : base.GetKnownRequestHeader(index);
        }

        public sealed class Site : IDisposable
        {
            /// <summary>
            /// Port 18880; the empty callback leaves the site as created.
            /// </summary>
            public GatewayFixture Gateway { get; } = new GatewayFixture(18880, site => { });

            public void Dispose() => Gateway.Dispose();
        }
    }

    /// <summary>
    /// Once System.Web has started in this process (a request made in process, or Startup), configuration is read as
    /// the application's Web.config: it is made the tests' own settings before any test runs.
    /// </summary>
    internal static class WebSettings
    {
        [ModuleInitializer]
        internal static void UseTestSettings()
        {
            // The test assembly's own .config is copied beside it as Web.config, overwriting any
            // copy already there, so System.Web reads the same settings.
            var settings = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            File.Copy(settings, Path.Combine(Path.GetDirectoryName(settings), "Web.config"), true);
            // These values make System.Web treat this domain as an application rooted at "/" in
            // the config file's folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetDirectoryName(settings) + "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises ModuleInitializerAttribute by its full name and runs the marked
    /// method when the module loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
