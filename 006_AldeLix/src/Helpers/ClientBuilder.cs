/*
 * Hands out HTTP clients. With HTTPS enabled in settings, the client uses CertificateHelper's
 * handler, and SecuredWebClient adds the store certificate to each request.
 */
using System.Net;
using System.Net.Http;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Helpers
{
    public static class ClientBuilder
    {
        public static HttpClient TlsHttpClient()
        {
            // disposeHandler true makes disposing the client also dispose the handler.
            return SettingsService.Instance.Config.UseHttpsConnection ? new HttpClient(CertificateHelper.ClientCertificateHandler(), true) : new HttpClient();
        }

        public static WebClient GetWebClient(bool isUrlSecured)
        {
            return isUrlSecured ? new SecuredWebClient() : new WebClient();
        }
    }

    public class SecuredWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            ServicePointManager.Expect100Continue = true;
            // Overwrites the process-wide TLS 1.1|1.2 setting from CertificateHelper with TLS 1.2
            // only, for all later requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The cast assumes an http or https address.
            var request = (HttpWebRequest) base.GetWebRequest(address);

            var clientCertificate = CertificateHelper.GetClientCertificate();
            if (clientCertificate != null)
            {
                request.ClientCertificates.Add(clientCertificate);
            }

            return request;
        }
    }
}
