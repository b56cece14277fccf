/*
 * Finds a client certificate by subject name in the local machine's personal store and attaches it
 * to HTTP handlers for mutual TLS. Also computes certificate thumbprints and checks them against a
 * constant.
 */
using System;
using AldeLix.Constants;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Helpers
{
    public static class CertificateHelper
    {
        public static WebRequestHandler ClientCertificateHandler()
        {
            var handler = new WebRequestHandler();
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;

            var clientCertificate = GetClientCertificate();
            if (clientCertificate != null)
            {
                try
                {
                    // Reading PrivateKey can throw when the key is not accessible; the empty catch
                    // then returns the handler with no client certificate.
                    if (clientCertificate.PrivateKey != null)
                    {
                        handler.ClientCertificates.Add(clientCertificate);
                        handler.AuthenticationLevel = System.Net.Security.AuthenticationLevel
                            .MutualAuthRequired;
                    }
                }
                catch
                {
                }
            }
            // Sets the process-wide protocol for every later connection, not just this handler;
            // SecuredWebClient later sets it to TLS 1.2 alone.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 |  SecurityProtocolType.Tls12 ;
            return handler;
        }

        public static X509Certificate2 GetClientCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2 certificateToUse = null;
            // validOnly false also returns expired or untrusted matches; the first match is taken.
            var certCol = store.Certificates.Find(X509FindType.FindBySubjectName, "*.signage-gateway.example",
                false);

            if (certCol.Count > 0)
            {
                certificateToUse = certCol[0];
            }

            store.Close();

            return certificateToUse;
        }

        public static string GetCertificateThumbprint(X509Certificate X509certificate)
        {
            // Gives the hex of the SHA-1 hash without dashes, in uppercase, since
            // BitConverter.ToString writes "AB-CD".
            return BitConverter.ToString(X509certificate.GetCertHash()).Replace("-", "");
        }

        public static bool ValidateCertificateThumbprint(X509Certificate X509certificate)
        {
            // Never returns false: a mismatch throws, and the comparison is case-sensitive.
            if (GetCertificateThumbprint(X509certificate) != GeneralConstants.CertificateThumbprint) throw new Exception();
            return true;
        }
    }
}
