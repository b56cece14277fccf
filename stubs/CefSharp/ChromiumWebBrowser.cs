// Plain stand-in for CefSharp.WinForms' ChromiumWebBrowser (the Chromium engine, not to be had here). It renders
// nothing of a page: Load fetches the address (a file must exist; http and https are requested, a bad certificate is
// put to the request handler), then raises FrameLoadEnd or LoadError on the window's thread; the control paints the
// address with its zoom level, mute and incognito state. Keys pressed in it go to the keyboard handler first.
namespace CefSharp.WinForms
{
    using CefSharp.Enums;
    using System;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly Browser browser;
        private CefErrorCode error;

        public ChromiumWebBrowser()
        {
            browser = new Browser(Invalidate);
            BackColor = Color.White;
            ForeColor = Color.Black;
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>The address is loaded once the control's window is created.</summary>
        public ChromiumWebBrowser(string address) : this()
        {
            Address = address;
        }

        public string Address { get; private set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IRequestContext RequestContext { get; set; }
        public BrowserSettings BrowserSettings { get; } = new BrowserSettings();

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public void Load(string url)
        {
            Address = url;
            Task.Run(() => Fetch(url)).ContinueWith(fetch => BeginInvoke((Action)(() => Loaded(url, fetch.Result))));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Address != null)
            {
                Load(Address);
            }
        }

        private void Loaded(string url, CefErrorCode result)
        {
            if (url != Address)
            {
                return;
            }
            error = result;
            browser.Url = url;
            Invalidate();
            if (result == CefErrorCode.None)
            {
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(browser));
            }
            else
            {
                LoadError?.Invoke(this, new LoadErrorEventArgs(result));
            }
        }

        private CefErrorCode Fetch(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return CefErrorCode.InvalidUrl;
            }
            if (uri.IsFile)
            {
                return File.Exists(uri.LocalPath) || Directory.Exists(uri.LocalPath) ? CefErrorCode.None : CefErrorCode.FileNotFound;
            }
            var certificateError = CefErrorCode.None;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                if (errors == SslPolicyErrors.None)
                {
                    return true;
                }
                certificateError = errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? CefErrorCode.CertCommonNameInvalid
                    : errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors) ? CefErrorCode.CertAuthorityInvalid : CefErrorCode.CertInvalid;
                var callback = new RequestCallback();
                // Here the callback must be continued before the handler returns, whereas CefSharp
                // lets a handler that returns true continue the callback later.
                return RequestHandler != null && RequestHandler.OnCertificateError(this, browser, certificateError, url, null, callback) && callback.Allowed;
            };
            try
            {
                request.GetResponse().Dispose();
                return CefErrorCode.None;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An HTTP error status still loads its page.
                ex.Response.Dispose();
                return CefErrorCode.None;
            }
            catch (WebException) when (certificateError != CefErrorCode.None)
            {
                return certificateError;
            }
            catch (Exception)
            {
                // Every other failure, including a name that does not resolve or a timeout, gives
                // ConnectionFailed here, whereas Chromium reports a more specific error code.
                return CefErrorCode.ConnectionFailed;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var modifiers = (keyData.HasFlag(Keys.Control) ? CefEventFlags.ControlDown : 0)
                | (keyData.HasFlag(Keys.Shift) ? CefEventFlags.ShiftDown : 0)
                | (keyData.HasFlag(Keys.Alt) ? CefEventFlags.AltDown : 0);
            var isKeyboardShortcut = false;
            return KeyboardHandler != null && KeyboardHandler.OnPreKeyEvent(this, browser, KeyType.RawKeyDown, (int)(keyData & Keys.KeyCode), 0, modifiers, false, ref isKeyboardShortcut)
                || base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var text = $"{Address}\nzoom level {browser.ZoomLevel:0.##}{(browser.IsMuted ? ", muted" : "")}{(RequestContext != null ? ", incognito" : "")}"
                + (error != CefErrorCode.None ? $"\nload error {error}" : "");
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor, BackColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
