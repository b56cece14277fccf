/*
 * Customises CefSharp request handling so that two certificate errors are refused outright, while
 * every other certificate error keeps the base handler's behaviour.
 */
namespace SelraRen.Handlers
{
    using CefSharp;
    using CefSharp.Enums;
    using CefSharp.Handler;

    public class CustomRequestHandler : RequestHandler
    {
        protected override bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            if (errorCode == CefErrorCode.CertCommonNameInvalid ||
                errorCode == CefErrorCode.CertAuthorityInvalid)
            {
                // Continue(false) declines the certificate and cancels the request; returning true
                // tells CefSharp the callback has been used.
                callback.Continue(false);
                return true;
            }
            return base.OnCertificateError(chromiumWebBrowser, browser, errorCode, requestUrl, sslInfo, callback);
        }
    }
}
