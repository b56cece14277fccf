/*
 * Talks to the gateway's account endpoints for the desktop client. Login and RefreshToken use the
 * password and refresh-token grants against desktopToken, while Register and
 * IsTwoFactorEnabledForUserAsync post JSON to account endpoints. Each call builds its own TLS
 * HttpClient from ClientBuilder, based at BaseGatewayUriBuilder.Build(). Login and RefreshToken
 * share one shape: post a form, map timeouts and transport failures to fixed messages, and turn an
 * error body such as {"error":"code"} into a known message. On success they deserialize a
 * TokenModel and stamp its local expiry. Register and IsTwoFactorEnabledForUserAsync catch
 * nothing, so request failures reach their callers. The certificate checks at the end look up a
 * certificate by thumbprint in the local machine store and accept it only within its validity
 * dates and with the expected wildcard subject CN.
 */
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.Services.Singletones.SettingsService;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AldeLix.Services.Auth
{
    public static class AuthenticationManager
    {
        /// <summary>
        /// Requests a token with the password grant, sending the optional two-factor code as
        /// code_digit in the same form; the field stays in the form even when no code is given.
        /// </summary>
        public static async Task<AuthenticationResult> Login(string email, string password, string codeDigit2FA = null)
        {
            var address = new Uri(BaseGatewayUriBuilder.Build());

            // The client is disposed when the call ends, so no connection state is shared between
            // calls.
            using (var httpClient = ClientBuilder.TlsHttpClient())
            {
                HttpResponseMessage response;
                try
                {
                    httpClient.BaseAddress = address;
                    // ServicePointManager is process-wide, so forcing TLS 1.2 here also applies to
                    // connections opened elsewhere in the process after this point.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    response = await httpClient.PostAsync("desktopToken", new FormUrlEncodedContent(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "password"),
                        new System.Collections.Generic.KeyValuePair<string, string>("username", email),
                        new System.Collections.Generic.KeyValuePair<string, string>("password", password),
                        new System.Collections.Generic.KeyValuePair<string, string>("code_digit", codeDigit2FA),
                    }));
                }

                catch (TaskCanceledException)
                {
                    // HttpClient reports its own timeout as a TaskCanceledException, so a slow
                    // gateway and a cancelled request both end here.
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.LoginSessionTimedOutOrWasCancelled
                    };
                }
                catch (HttpRequestException)
                {
                    // The transport failure message depends on the configured scheme, so with
                    // HTTPS enabled the user is told the HTTPS server specifically is unreachable.
                    if(SettingsService.Instance.Config.UseHttpsConnection)
                    {
                        return new AuthenticationResult
                        {
                            Success = false,
                            Error = AuthenticationConstants.ErrorMessages.HttpsServerIsNotAvailable
                        };
                    }

                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.ServerIsNotAvailable
                    };
                }

                // Non-success statuses are mapped from the body; a success status falls through to
                // token parsing below.
                if (response != null && !response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();

                    // Flattens a one-field JSON object by stripping quotes and braces, e.g.
                    // {"error":"unknown_user"} becomes error:unknown_user and splits into
                    // ["error","unknown_user"]; a body that also carries error_description gives
                    // error:x,error_description:y, which splits into three parts and lands on
                    // UnknownErrorOccured.
                    var data = error.Replace("\"", "").Replace("{", "").Replace("}", "").Split(':');

                    if (data.Length == 2 && data[0] == "error")
                    {
                        var message = data[1];

                        // Codes are matched exactly and case-sensitively, so any spelling not
                        // listed reaches default.
                        switch (message)
                        {
                            case "unknown_user":
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = AuthenticationConstants.ErrorMessages.InvalidUsernameOrPassword
                                };
                            case "unconfirmed_user":
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = AuthenticationConstants.ErrorMessages.AccountWasNotConfirmed
                                };
                            case "deleted_user":
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = AuthenticationConstants.ErrorMessages.AccountWasDeleted
                                };
                            case "disabled_account":
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = AuthenticationConstants.ErrorMessages.AccountWasDisabled
                                };
                            case "password_expired":
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = AuthenticationConstants.ErrorMessages.PasswordShouldBeChanged
                                };
                            case "invalid_code":
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = AuthenticationConstants.ErrorMessages.InvalidCode
                                };
                            // An unrecognised code is shown to the user by inserting the raw code
                            // into the SomeErrorOccured format string.
                            default:
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = string.Format(AuthenticationConstants.ErrorMessages.SomeErrorOccured, message)
                                };
                        }
                    }

                    // Reached when the body is not a single error field, including an empty body,
                    // which splits into one empty part.
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.UnknownErrorOccured
                    };
                }

                var content = await response.Content.ReadAsStringAsync();
                // Deserialization sits outside the try, so a malformed success body reaches the
                // caller as a Newtonsoft exception rather than an AuthenticationResult.
                var token = JsonConvert.DeserializeObject<TokenModel>(content);

                if (token?.AccessToken != null)
                {
                    // Replaces any .expires value from the body with local time plus expires_in
                    // seconds, e.g. expires_in 3600 gives one hour from now on this machine's
                    // clock, which is what TokenManager compares against DateTime.Now.
                    token.ExpiresAt = DateTime.Now.AddSeconds(token.ExpiresIn);

                    return new AuthenticationResult
                    {
                        Success = true,
                        Token = token
                    };
                }

                // When the body parses but carries no access token, including a literal null body,
                // the current settings go to SettingsService.SendDataToServer before
                // EmptyTokenReceived is reported.
                await SettingsService.SendDataToServer(SettingsService.Instance.Config);

                return new AuthenticationResult
                {
                    Success = false,
                    Error = AuthenticationConstants.ErrorMessages.EmptyTokenReceived
                };
            }
        }

        /// <summary>
        /// Exchanges a refresh token through the same endpoint and error handling as Login; only
        /// invalid_grant has its own message here, so codes that Login recognises, such as
        /// unknown_user, come back through the SomeErrorOccured format.
        /// </summary>
        public static async Task<AuthenticationResult> RefreshToken(string refreshToken)
        {
            var address = new Uri(BaseGatewayUriBuilder.Build());

            using (var httpClient = ClientBuilder.TlsHttpClient())
            {
                HttpResponseMessage response;
                try
                {
                    httpClient.BaseAddress = address;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    response = await httpClient.PostAsync("desktopToken", new FormUrlEncodedContent(new[]
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new System.Collections.Generic.KeyValuePair<string, string>("refresh_token", refreshToken),
                    }));
                }
                catch (TaskCanceledException)
                {
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.LoginSessionTimedOutOrWasCancelled
                    };
                }
                catch (HttpRequestException)
                {
                    if (SettingsService.Instance.Config.UseHttpsConnection)
                    {
                        return new AuthenticationResult
                        {
                            Success = false,
                            Error = AuthenticationConstants.ErrorMessages.HttpsServerIsNotAvailable
                        };
                    }

                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.ServerIsNotAvailable
                    };
                }
                if (response != null && !response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    // Same flattening as in Login: {"error":"invalid_grant"} becomes
                    // ["error","invalid_grant"].
                    var data = error.Replace("\"", "").Replace("{", "").Replace("}", "").Split(':');

                    if (data.Length == 2 && data[0] == "error")
                    {
                        var message = data[1];
                        switch (message)
                        {
                            case "invalid_grant":
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = AuthenticationConstants.ErrorMessages.InvalidGrant
                                };
                            default:
                                return new AuthenticationResult
                                {
                                    Success = false,
                                    Error = string.Format(AuthenticationConstants.ErrorMessages.SomeErrorOccured, message)
                                };
                        }
                    }
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.UnknownErrorOccured
                    };
                }

                var content = await response.Content.ReadAsStringAsync();
                var token = JsonConvert.DeserializeObject<TokenModel>(content);
                if (token?.AccessToken != null)
                {
                    token.ExpiresAt = DateTime.Now.AddSeconds(token.ExpiresIn);

                    return new AuthenticationResult
                    {
                        Success = true,
                        Token = token
                    };
                }
                await SettingsService.SendDataToServer(SettingsService.Instance.Config);
                return new AuthenticationResult
                {
                    Success = false,
                    Error = AuthenticationConstants.ErrorMessages.EmptyTokenReceived
                };
            }
        }

        /// <summary>
        /// Posts the credentials as JSON with the keys Email, Password and ConfirmPassword; a
        /// failure status reports only the HTTP reason phrase, not the body.
        /// </summary>
        public static async Task<AuthenticationResult> Register(string email, string password, string confirmation)
        {
            var model = new { Email = email, Password = password, ConfirmPassword = confirmation };

            using (var httpClient = ClientBuilder.TlsHttpClient())
            {
                httpClient.BaseAddress = new Uri(BaseGatewayUriBuilder.Build());

                var content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync("api/Account/Register", content);

                if (!response.IsSuccessStatusCode)
                    return new AuthenticationResult { Success = false, Error = response.ReasonPhrase };

                return new AuthenticationResult { Success = true };
            }
        }

        /// <summary>
        /// Returns false for any non-success status; on success the body must be a JSON boolean
        /// such as true, which becomes the result, and any other body throws from the deserializer.
        /// </summary>
        public static async Task<bool> IsTwoFactorEnabledForUserAsync(string email, string password)
        {
            using(var httpClient = ClientBuilder.TlsHttpClient())
            {
                httpClient.BaseAddress  = new Uri(BaseGatewayUriBuilder.Build());

                var model = new UserCredentialsViewModel
                {
                    Email = email,
                    Password = password
                };

                var content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync("api/Account/IsTwoFactorEnabledForUser", content);
                var needs2Fa = response != null && response.IsSuccessStatusCode;

                if (needs2Fa)
                    needs2Fa = JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
                
                return needs2Fa;
            }
        }

        /// <summary>
        /// Token is filled only by a successful Login or RefreshToken; failures fill Error instead.
        /// </summary>
        public class AuthenticationResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public TokenModel Token { get; set; }
        }

        /// <summary>
        /// Strips every character that is not a hex digit from the configured thumbprint and
        /// upper-cases it, so a value copied with spaces or separators still matches Find.
        /// </summary>
        private static bool ValidateClientCertificate()
        {
            var thumbprint = Regex.Replace(GeneralConstants.CertificateThumbprint, "[^\\da-fA-F]", string.Empty).ToUpper();

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is true, so Find returns only certificates whose chain validates on this
            // machine.
            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
            store.Close();
            if (certificates.Count == 0)
            {
                return false;
            }

            var isValid = false;
            // One matching certificate that passes the date and subject checks is enough.
            foreach (var certificate in certificates)
            {
                if (IsValidClientCertificate(certificate))
                {
                    isValid = true;
                    break;
                }
            }

            if (!isValid)
            {
                return false;
            }

            return true;
        }

        private static bool IsValidClientCertificate(X509Certificate2 certificate)
        {
            // A null certificate is rejected; X509Certificate2 reports NotBefore and NotAfter in
            // local time, matching DateTime.Now, and both ends count as valid since only strictly
            // earlier or later times fail.
            if (certificate == null)
                return false;

            //Check dates
            if (DateTime.Compare(DateTime.Now, certificate.NotBefore) < 0
                || DateTime.Compare(DateTime.Now, certificate.NotAfter) > 0)
                return false;

            //Check subject name
            var valid = false;
            // The subject is split on commas into parts such as CN=... and O=...; one trimmed part
            // must equal the expected wildcard CN exactly, compared case-sensitively.
            var data = certificate.Subject.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in data)
            {
                if (string.Compare(item.Trim(), "CN=*.wallclient.example") == 0)
                {
                    valid = true;
                    break;
                }
            }

            if (!valid)
                return false;

            return true;
        }
    }
}
