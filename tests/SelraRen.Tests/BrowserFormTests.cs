/*
 * Drives BrowserForm in-process. Argument builds the JSON object 006 passes, Show feeds it through
 * ReadPlaylist into a new form, and Pump runs the WinForms message loop until a test's condition
 * holds. Tests then watch the ChromiumBrowserFile controls inside the form's single
 * TableLayoutPanel through their FrameLoadEnd and LoadError events. The assembly attribute runs
 * tests one at a time, since each shows a window and pumps the one message loop. The per-screen
 * test writes a file under the common application data folder, named by the screen id, and deletes
 * it afterwards.
 */
using CefSharp;
using Newtonsoft.Json.Linq;
using SelraRen;
using SelraRen.BaseImplementations;
using SelraRen.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraRen.Tests
{
    // The player window as 006 starts it: its JSON argument read by BrowserForm.ReadPlaylist, the window shown (under
    // xvfb-run) with the CefSharp stand-in, the message loop pumped here.
    public class BrowserFormTests
    {
        /// <summary>
        /// The folder the per-screen test writes into. The form is expected to take new items and
        /// the stop word from the file named by its screen id.
        /// </summary>
        private static readonly string LauncherFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.PublisherName, Constants.ChromeLauncherFilesFolder);

        /// <summary>
        /// Writes a small HTML page under a unique temp name and returns its file URI, so pages can
        /// be compared by exact URL against MainFrame.Url and Address.
        /// </summary>
        private static string Page(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name + ".html");
            System.IO.File.WriteAllText(path, "<h1>" + name + "</h1>");
            return new Uri(path).AbsoluteUri;
        }

        // 006's argument (ScreenManager.MclStartNewProcess): the anonymous object it serializes.
        private static JObject Argument(string screenId, object[] itemLinks, LayoutSplitViewType layout = LayoutSplitViewType.OneXOne)
        {
            return JObject.FromObject(new
            {
                ItemLinks = itemLinks,
                MutexName = "SelraRen" + screenId,
                IncognitoMode = true,
                IsMuted = true,
                IsContentStretched = true,
                LayoutSplitViewType = layout,
                RssConfigs = (object)null,
                BordersSettings = new { Color = "rgb(255,128,0)", Size = 10 }
            });
        }

        /// <summary>
        /// The form is only shown here. Callers own it and dispose it, except in the test where the
        /// stop command disposes it.
        /// </summary>
        private static BrowserForm Show(JObject argument)
        {
            var form = new BrowserForm((string)argument["MutexName"], BrowserForm.ReadPlaylist(argument));
            form.Show();
            return form;
        }

        /// <summary>
        /// Single throws unless exactly one layout panel is a direct child, so the browsers must
        /// sit in one table.
        /// </summary>
        private static List<ChromiumBrowserFile> Browsers(Form form)
        {
            return form.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<ChromiumBrowserFile>().ToList();
        }

        /// <summary>
        /// Runs DoEvents every 20 ms until the condition holds or 15 seconds pass. It returns
        /// either way, so a timeout shows up as a failed assertion afterwards.
        /// </summary>
        private static void Pump(Func<bool> until)
        {
            for (var end = DateTime.Now.AddSeconds(15); !until() && DateTime.Now < end; Thread.Sleep(20))
            {
                Application.DoEvents();
            }
        }

        [Fact]
        public void ArgumentShowsTheLinksFilePageByPageInTheLayoutUnderTheScreenTitle()
        {
            // Three pages in a links file, each shown for 1 second, plus a second link.
            // FrameLoadEnd on the first browser should record one, two, three, then one again as
            // the rotation wraps.
            var pages = new[] { Page("one"), Page("two"), Page("three") };
            var linksFile = Path.GetTempFileName();
            System.IO.File.WriteAllLines(linksFile, pages);
            var screenId = Guid.NewGuid().ToString();
            var argument = Argument(screenId, new object[]
            {
                new { Link = linksFile, ZoomLevel = 100, Duration = TimeSpan.FromSeconds(1) },
                new { Link = Page("other"), ZoomLevel = 100, Duration = TimeSpan.FromMinutes(1) }
            }, LayoutSplitViewType.ThreeXOne1W2_2);

            using (var form = Show(argument))
            {
                var layout = form.Controls.OfType<TableLayoutPanel>().Single();
                var browsers = Browsers(form);
                var shown = new List<string>();
                browsers[0].FrameLoadEnd += (sender, e) => shown.Add(e.Browser.MainFrame.Url);
                // Four loads at 1 second each take roughly 3 seconds of rotation.
                Pump(() => shown.Count >= 4);

                Assert.Equal(new[] { pages[0], pages[1], pages[2], pages[0] }, shown.Take(4));
                Assert.Contains(screenId, form.Text);
                // ThreeXOne1W2_2 puts the first browser across two columns and the second in
                // column 2. The border colour rgb(255,128,0) becomes the table's back colour, and
                // IncognitoMode true is expected to give the browser a RequestContext.
                Assert.Equal(2, layout.GetColumnSpan(browsers[0]));
                Assert.Equal(2, layout.GetPositionFromControl(browsers[1]).Column);
                Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), layout.BackColor.ToArgb());
                Assert.NotNull(browsers[0].RequestContext);
            }
        }

        // A links file without a duration, and a page served over TLS with a self-signed certificate.
        [Fact]
        public void LinkWithoutDurationStaysOnItsFirstPageAndAnUntrustedCertificateIsRefused()
        {
            var pages = new[] { Page("one"), Page("two") };
            var linksFile = Path.GetTempFileName();
            System.IO.File.WriteAllLines(linksFile, pages);
            var pfx = Path.GetTempFileName();
            // openssl makes a self-signed localhost key and certificate and packs them into a
            // PKCS#12 file at the temp path with an empty password, which X509Certificate2 then
            // loads.
            Process.Start("sh", $"-c \"openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 -keyout {pfx}.key -out {pfx}.crt 2>/dev/null && openssl pkcs12 -export -legacy -in {pfx}.crt -inkey {pfx}.key -passout pass: -out {pfx}\"").WaitForExit();
            var certificate = new X509Certificate2(pfx, "");
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the second link.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Accepts one connection only. If the browser rejects the certificate, the handshake
            // or read throws IOException, which is caught so the callback simply ends.
            listener.BeginAcceptTcpClient(accepted =>
            {
                using (var client = listener.EndAcceptTcpClient(accepted))
                using (var tls = new SslStream(client.GetStream()))
                {
                    try
                    {
                        tls.AuthenticateAsServer(certificate);
                        tls.Read(new byte[4096], 0, 4096);
                        var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        tls.Write(answer, 0, answer.Length);
                    }
                    catch (IOException) { }
                }
            }, null);
            var argument = Argument(Guid.NewGuid().ToString(), new object[]
            {
                new { Link = linksFile, ZoomLevel = 100, Duration = (TimeSpan?)null },
                new { Link = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/", ZoomLevel = 100, Duration = TimeSpan.FromMinutes(1) }
            }, LayoutSplitViewType.TwoXOne);
            try
            {
                using (var form = Show(argument))
                {
                    var shown = new List<string>();
                    var errors = new List<CefSharp.Enums.CefErrorCode>();
                    Browsers(form)[0].FrameLoadEnd += (sender, e) => shown.Add(e.Browser.MainFrame.Url);
                    Browsers(form)[1].FrameLoadEnd += (sender, e) => shown.Add(e.Browser.MainFrame.Url);
                    Browsers(form)[1].LoadError += (sender, e) => errors.Add(e.ErrorCode);
                    var end = DateTime.Now.AddSeconds(3);
                    // Waits at least 3 seconds, so a rotation of the links file would show, and
                    // then until the two browsers have reported two events between them.
                    Pump(() => DateTime.Now > end && shown.Count + errors.Count >= 2);

                    // Only the first page loads, and the HTTPS link reports exactly one load
                    // error.
                    Assert.Equal(new[] { pages[0] }, shown);
                    Assert.Single(errors);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PerScreenFileBringsTheNextItemPastRefusedOnesAndStopClosesTheWindow()
        {
            var screenId = Guid.NewGuid().ToString();
            var file = Path.Combine(LauncherFolder, screenId);
            var next = Page("next");
            try
            {
                // Not in a using block, because the stop written to the file later is what
                // disposes the form.
                var form = Show(Argument(screenId, new object[] { new { Link = Page("first"), ZoomLevel = 100, Duration = TimeSpan.FromMinutes(1) } }));
                var first = Browsers(form).Single();

                // Items refused for a bad border or ticker colour leave the first one playing, its ticker unchanged.
                foreach (var refused in new[] { "{\"items\":[],\"BordersSettings\":{\"Color\":\"red\",\"Size\":5}}",
                    "{\"items\":[],\"RssConfigs\":{\"Url\":\"news\",\"TextColor\":\"blue\",\"BackgroundColor\":\"rgb(0,0,0)\"}}" })
                {
                    System.IO.File.WriteAllText(file, refused);
                    var read = DateTime.Now.AddSeconds(2);
                    Pump(() => DateTime.Now > read);
                }
                Assert.Same(first, Browsers(form).Single());
                Assert.False(first.IsDisposed);
                Assert.False(form.Controls.OfType<Panel>().Single(panel => !(panel is TableLayoutPanel)).Visible);

                // ContentManager.WriteUrlForNextSelraRenApplication: the items under "items", a line end after them.
                System.IO.File.WriteAllText(file, JObject.FromObject(new { items = new[] { new { Link = next, ZoomLevel = 100, Duration = TimeSpan.FromMinutes(1) } }, IncognitoMode = false }) + Environment.NewLine);
                Pump(() => Browsers(form).Single().Address == next);
                Assert.Equal(next, Browsers(form).Single().Address);
                Assert.Equal(form.ClientSize, form.Controls.OfType<TableLayoutPanel>().Single().Size);
                Assert.Null(Browsers(form).Single().RequestContext);

                // Writing stop disposes the form. The finally block removes the file whether or
                // not the assertions passed.
                System.IO.File.WriteAllText(file, "stop");
                Pump(() => form.IsDisposed);
                Assert.True(form.IsDisposed);
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void CtrlPlusAndMinusStepTheZoomFromTheLinksLevel()
        {
            // ZoomLevel 144 gives zoom level 2, consistent with Chromium's percentage of 100 ×
            // 1.2^level (1.2² = 1.44). Each Ctrl step moves the level by exactly 1.
            var argument = Argument(Guid.NewGuid().ToString(), new object[] { new { Link = Page("zoom"), ZoomLevel = 144, Duration = TimeSpan.FromMinutes(1) } });
            using (var form = Show(argument))
            {
                var browser = Browsers(form).Single();
                IBrowser loaded = null;
                browser.FrameLoadEnd += (sender, e) => loaded = e.Browser;
                Pump(() => loaded != null);
                Func<double> zoom = () => loaded.GetZoomLevelAsync().Result;
                var isShortcut = false;
                Assert.Equal(2, zoom(), 6);

                // OnPreKeyEvent returns true when it handles Ctrl+Add, taking level 2 to 3. Two
                // Ctrl+OemMinus presses then bring it to 1.
                Assert.True(browser.KeyboardHandler.OnPreKeyEvent(browser, loaded, KeyType.RawKeyDown, (int)Keys.Add, 0, CefEventFlags.ControlDown, false, ref isShortcut));
                Assert.Equal(3, zoom(), 6);
                browser.KeyboardHandler.OnPreKeyEvent(browser, loaded, KeyType.RawKeyDown, (int)Keys.OemMinus, 0, CefEventFlags.ControlDown, false, ref isShortcut);
                browser.KeyboardHandler.OnPreKeyEvent(browser, loaded, KeyType.RawKeyDown, (int)Keys.OemMinus, 0, CefEventFlags.ControlDown, false, ref isShortcut);
                Assert.Equal(1, zoom(), 6);

                // With Shift also held, the handler declines the key and the level stays at 1.
                Assert.False(browser.KeyboardHandler.OnPreKeyEvent(browser, loaded, KeyType.RawKeyDown, (int)Keys.Add, 0, CefEventFlags.ControlDown | CefEventFlags.ShiftDown, false, ref isShortcut));
                Assert.Equal(1, zoom(), 6);
            }
        }
    }
}
