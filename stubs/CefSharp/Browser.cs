// Plain stand-in for CefSharp's browser-side types (the Chromium engine's binding, not to be had here): the interfaces
// the player calls and the browser object behind a ChromiumWebBrowser. It runs no script and renders nothing; it keeps
// the zoom level and mute state that are set, and the URL of the main frame.
namespace CefSharp
{
    using CefSharp.Enums;
    using System;
    using System.Threading.Tasks;

    public interface IWebBrowser
    {
    }

    public interface IFrame
    {
        string Url { get; }
    }

    public interface IBrowserHost
    {
        void SetAudioMuted(bool mute);
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
        IBrowserHost GetHost();
        Task<double> GetZoomLevelAsync();
        void SetZoomLevel(double zoomLevel);
        void ExecuteScriptAsync(string script);
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public interface ISslInfo
    {
    }

    public interface IRequestCallback
    {
        void Continue(bool allow);
    }

    public interface IRequestHandler
    {
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
    }

    public interface IRequestContext
    {
    }

    /// <summary>A context of its own, kept in memory: what an incognito browser gets.</summary>
    public class RequestContext : IRequestContext
    {
    }

    public class BrowserSettings
    {
        public CefState Javascript { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IBrowser browser) { Browser = browser; }
        public IBrowser Browser { get; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(CefErrorCode errorCode) { ErrorCode = errorCode; }
        public CefErrorCode ErrorCode { get; }
    }

    internal class Browser : IBrowser, IFrame, IBrowserHost
    {
        private readonly Action changed;

        public Browser(Action changed) { this.changed = changed; }

        public string Url { get; set; }
        public double ZoomLevel { get; private set; }
        public bool IsMuted { get; private set; }
        public IFrame MainFrame => this;

        public IBrowserHost GetHost() => this;

        public Task<double> GetZoomLevelAsync() => Task.FromResult(ZoomLevel);

        public void SetZoomLevel(double zoomLevel)
        {
            ZoomLevel = zoomLevel;
            changed();
        }

        public void SetAudioMuted(bool mute)
        {
            IsMuted = mute;
            changed();
        }

        public void ExecuteScriptAsync(string script)
        {
        }
    }

    internal class RequestCallback : IRequestCallback
    {
        public bool Allowed { get; private set; }

        public void Continue(bool allow) { Allowed = allow; }
    }
}

namespace CefSharp.Handler
{
    using CefSharp.Enums;

    /// <summary>Default request handling: a certificate error cancels the request.</summary>
    public class RequestHandler : IRequestHandler
    {
        bool IRequestHandler.OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return OnCertificateError(chromiumWebBrowser, browser, errorCode, requestUrl, sslInfo, callback);
        }

        protected virtual bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return false;
        }
    }
}
