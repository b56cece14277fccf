/*
 * Tests the Gateway's account features over HTTP, as well as AccountService run in process on the
 * same SQLite database. AccountGatewayFixture starts the Gateway on 18840 with its mail port
 * rewritten to 18841, where a minimal SMTP responder records each message into Mails.
 * TakeMailedLink then reads link parameters out of those messages. Through the "Accounts"
 * collection, all tests share one Gateway and one mailbox, and each uses its own e-mail address so
 * their users do not collide. Send wraps API calls and asserts their status, while the fixture's
 * PasswordGrant and PostToken hit the token endpoints.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OtpNet;
using Xunit;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels;
using Zenlelin.Infrastructure;
using Zenlelin.Services;
using Zenlelin.Services.Interfaces;

namespace Gateway.Tests
{
    /// <summary>
    /// The Gateway on 127.0.0.1:18840 with its mail server (Web.config's system.net/mailSettings) pointed at a mailbox
    /// on 127.0.0.1:18841 that keeps what it is sent.
    /// </summary>
    public sealed class AccountGatewayFixture : GatewayFixture
    {
        private const int MailPort = 18841;
        private readonly TcpListener _mailListener;

        /// <summary>
        /// The callback given to the base replaces port="25" in the site's Web.config. If that
        /// exact text is absent, the mail settings stay unchanged.
        /// </summary>
        public AccountGatewayFixture() : base(18840, site =>
        {
            var config = Path.Combine(site, "Web.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("port=\"25\"", $"port=\"{MailPort}\""));
        })
        {
            // The listener starts here, and ReceiveMail keeps accepting connections for the
            // fixture's lifetime.
            _mailListener = new TcpListener(IPAddress.Loopback, MailPort);
            _mailListener.Start();
            Task.Run(ReceiveMail);
        }

        /// <summary>
        /// ReceiveMail produces into it, and TakeMailedLink consumes from it; each entry is one
        /// full SMTP transcript.
        /// </summary>
        public BlockingCollection<string> Mails { get; } = new BlockingCollection<string>();

        /// <summary>
        /// The values of the mailed link's query, from the next mail to the address.
        /// </summary>
        public Func<string, string> TakeMailedLink(string to)
        {
            // Each take waits up to 30 seconds. Mails for other addresses are taken and dropped,
            // so they are lost to later callers. "<to>" matches the RCPT TO command or a header in
            // the transcript.
            while (Mails.TryTake(out var mail, TimeSpan.FromSeconds(30)))
            {
                if (mail.Contains("<" + to + ">"))
                {
                    // Removing quoted-printable soft line breaks joins a link that was wrapped
                    // across lines.
                    var body = mail.Replace("=\r\n", "");
                    // Takes the first ?name= or &name= value, up to & or whitespace, and unescapes
                    // it. For "?userId=42&code=a%2Bb", name "code" gives "a+b". A missing name
                    // gives an empty string.
                    return name => Uri.UnescapeDataString(Regex.Match(body, "[?&]" + name + "=([^&\\s]+)").Groups[1].Value);
                }
            }

            // Reached when 30 seconds pass with no mail at all.
            throw new TimeoutException("No mail to " + to);
        }

        public override void Dispose()
        {
            _mailListener.Stop();
            base.Dispose();
        }

        /// <summary>
        /// Serves one connection at a time. It greets with 220 and records every command line. On
        /// DATA it answers 354, reads up to the lone "." line and stores the transcript. Every
        /// other line gets 250, except QUIT, which gets 221. The connection ends when the client
        /// closes it.
        /// </summary>
        private async Task ReceiveMail()
        {
            while (true)
            {
                using (var client = await _mailListener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    await writer.WriteLineAsync("220 localhost");
                    var mail = new StringBuilder();
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        mail.Append(line).Append("\r\n");
                        if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                        {
                            await writer.WriteLineAsync("354 go on");
                            while ((line = await reader.ReadLineAsync()) != null && line != ".")
                            {
                                mail.Append(line).Append("\r\n");
                            }

                            Mails.Add(mail.ToString());
                        }

                        // After a DATA block, line is "." here, so the end of the message is
                        // acknowledged with 250.
                        await writer.WriteLineAsync(line != null && line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase) ? "221 bye" : "250 ok");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Binds AccountGatewayFixture to the "Accounts" collection, so one instance serves every test
    /// class in it.
    /// </summary>
    [CollectionDefinition("Accounts")]
    public class AccountCollection : ICollectionFixture<AccountGatewayFixture>
    {
    }

    /// <summary>
    /// Accounts (AccountController through the host; the account management, which the licence check locks on a fresh
    /// install, in process over the same database).
    /// </summary>
    [Collection("Accounts")]
    public class AccountTests
    {
        /// <summary>
        /// The password of every user these tests create.
        /// </summary>
        private const string Password = "Secret1!";
        private readonly AccountGatewayFixture _gateway;

        public AccountTests(AccountGatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public async Task TwoFactorSetUpWithTheGeneratedKeyAsksForItsPinAtSignIn()
        {
            var token = await SignIn("twofactor@localhost");
            var setup = await Send(HttpMethod.Get, "api/Account/GenerateTwoFactorAuthenticationCodes?email=twofactor@localhost", token);
            // The PIN is computed from the Base32 ManualEntryKey for the current time step and
            // reused for validation and sign-in.
            var pin = new Totp(Base32Encoding.ToBytes((string)setup["ManualEntryKey"])).ComputeTotp();

            Assert.True((bool)await Send(HttpMethod.Post, "api/Account/ValidateTwoFactorAuthenticationCode", null, new { Email = "twofactor@localhost", Code = pin }));
            await Send(HttpMethod.Post, "api/Account/SetTwoFactorEnabled", token, new { TwoFactorEnabled = true });
            Assert.True((bool)await Send(HttpMethod.Post, "api/Account/IsTwoFactorEnabledForUser", null, new { Email = "twofactor@localhost", Password }));

            // Once two-factor is enabled, the desktop grant without code_digit answers
            // invalid_code; with the PIN it issues a token.
            var refused = await _gateway.PostToken("desktopToken", ("grant_type", "password"), ("username", "twofactor@localhost"), ("password", Password));
            Assert.Contains("invalid_code", await refused.Content.ReadAsStringAsync());
            var granted = await _gateway.PostToken("desktopToken", ("grant_type", "password"), ("username", "twofactor@localhost"), ("password", Password), ("code_digit", pin));
            Assert.Contains("access_token", await granted.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ForgottenPasswordIsResetOnceWithTheMailedCode()
        {
            _gateway.AddUser("forgot@localhost", Password, 0, true);

            await Send(HttpMethod.Post, "api/Account/ForgotPassword", null, new { Email = "forgot@localhost" });
            // The reset code is taken from the link mailed to the address.
            var code = _gateway.TakeMailedLink("forgot@localhost")("code");
            await Send(HttpMethod.Post, "api/Account/ResetPassword", null, new { Email = "forgot@localhost", Code = code, Password = "Reset12!" });

            Assert.NotNull((await _gateway.PasswordGrant("token", "forgot@localhost", "Reset12!"))["access_token"]);
            // Reusing a code that has already reset the password must give 400.
            await Send(HttpMethod.Post, "api/Account/ResetPassword", null, new { Email = "forgot@localhost", Code = code, Password = "Again12!" }, HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task PasswordChangeNeedsTheOldPasswordAndEndsEarlierSignIns()
        {
            var token = await SignIn("change@localhost");

            await Send(HttpMethod.Post, "api/Account/ChangePassword", token, new { OldPassword = "wrong", NewPassword = "Changed1!" }, HttpStatusCode.BadRequest);
            await Task.Delay(1100); // the sign-in time and the password's change time are compared in whole seconds
            await Send(HttpMethod.Post, "api/Account/ChangePassword", token, new { OldPassword = Password, NewPassword = "Changed1!" });
            // The token issued before the change is refused after it.
            await Send(HttpMethod.Get, "api/Account/GetCaller", token, expected: HttpStatusCode.Unauthorized);

            // The expired-password route needs no token, only the address and the current
            // password.
            await Send(HttpMethod.Post, "api/Account/ChangeExpiredPassword", null, new { Email = "change@localhost", OldPassword = "Changed1!", NewPassword = "Changed2!" });
            Assert.NotNull((await _gateway.PasswordGrant("token", "change@localhost", "Changed2!"))["access_token"]);
        }

        [Fact]
        public async Task ApiTokenSignsInOnTheApiKeyHeaderUntilRevoked()
        {
            var token = await SignIn("apitoken@localhost");
            var userId = (string)(await Send(HttpMethod.Get, "api/Account/GetCaller", token))["Id"];
            // The call answers with the token's secret. The ApiKey header then carries
            // "email:secret".
            var secret = (string)await Send(HttpMethod.Post, $"api/Account/ApiToken?apiTokenName=ci&userId={userId}", token);
            var apiToken = (await Send(HttpMethod.Get, $"api/Account/UserApiTokens?userId={userId}", token)).Single();
            Assert.Equal("ci", (string)apiToken["Name"]);

            var signedIn = await _gateway.Get("api/Account/GetCaller", "ApiKey", "apitoken@localhost:" + secret);
            Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);

            // Revoking by the listed token's Id makes the same header answer 401.
            await Send(HttpMethod.Delete, $"api/Account/ApiToken?apiTokenId={apiToken["Id"]}", token);
            var revoked = await _gateway.Get("api/Account/GetCaller", "ApiKey", "apitoken@localhost:" + secret);
            Assert.Equal(HttpStatusCode.Unauthorized, revoked.StatusCode);
        }

        [Fact]
        public async Task NewLegalConsentMustBeAcceptedAtTheNextSignIn()
        {
            var userToken = await SignIn("consent@localhost");
            // A non-admin posting consent text is refused with 403.
            await Send(HttpMethod.Post, "api/Account/LegalConsent", userToken, new { Text = "Mine" }, HttpStatusCode.Forbidden);
            var adminToken = (string)(await _gateway.PasswordGrant("token", GatewayFixture.AdminEmail, GatewayFixture.AdminPassword))["access_token"];
            await Send(HttpMethod.Post, "api/Account/LegalConsent", adminToken, new { Text = "Terms 2" });
            Assert.Equal("Terms 2", (string)(await Send(HttpMethod.Get, "api/Account/LegalConsent", null))["Text"]);

            var grant = await _gateway.PasswordGrant("token", "consent@localhost", Password);
            // The grant after new terms carries ShouldAcceptLegalConsent "True"; after accepting,
            // the field is absent.
            Assert.Equal("True", (string)grant["ShouldAcceptLegalConsent"]);
            await Send(HttpMethod.Post, "api/Account/AcceptLegalConsent", (string)grant["access_token"]);
            Assert.Null((await _gateway.PasswordGrant("token", "consent@localhost", Password))["ShouldAcceptLegalConsent"]);
        }

        [Fact]
        public async Task ProfileEmailChangeIsTheNewSignInName()
        {
            var token = await SignIn("profile@localhost");

            var profile = await Send(HttpMethod.Post, "api/Account/UpdateProfile", token, new { Email = "profile2@localhost" });
            Assert.Equal("profile2@localhost", (string)profile["Email"]);
            Assert.NotNull((await _gateway.PasswordGrant("token", "profile2@localhost", Password))["access_token"]);
            // The upper-case filter finds the lower-case address.
            var found = await Send(HttpMethod.Get, "api/Account/getUsersFilteredByEmail?emailFilter=PROFILE2", token);
            Assert.Equal("profile2@localhost", (string)found.Single()["Email"]);
        }

        /// <summary>
        /// Account management as an administrator would use it: a new account that must confirm its e-mail signs in
        /// only once it follows the mailed link; a disabled or deleted one is refused.
        /// </summary>
        [Fact]
        public async Task RegisteredAccountSignsInOnceConfirmedAndNotOnceDisabledOrDeleted()
        {
            var service = AsUser(GatewayFixture.AdminEmail);
            // Single throws if no role is named "Category Manager".
            var role = (await service.GetAllRoles()).Single(r => r.Name == "Category Manager").Name;

            await service.RegisterUserAsync(new RegisterAccountViewModel { Email = "new@localhost", Password = Password, ConfirmPassword = Password, Role = role, ShouldConfirmEmail = true });
            // Registered with ShouldConfirmEmail, the account is refused as unconfirmed_user until
            // the mailed link's userId and code are confirmed.
            Assert.Equal("unconfirmed_user", (string)(await _gateway.PasswordGrant("token", "new@localhost", Password))["error"]);
            var link = _gateway.TakeMailedLink("new@localhost");
            await service.ConfirmEmailAsync(new ConfirmEmailViewModel { UserId = link("userId"), Code = link("code") });
            Assert.NotNull((await _gateway.PasswordGrant("token", "new@localhost", Password))["access_token"]);

            var manager = AsUser("new@localhost");
            // A non-admin caller registering an Administrator gets AccessForbiddenException.
            await Assert.ThrowsAsync<AccessForbiddenException>(() => manager.RegisterUserAsync(new RegisterAccountViewModel { Email = "boss@localhost", Password = Password, ConfirmPassword = Password, Role = "Administrator" }));
            // A second registration of the same address, without a role, throws ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterUserAsync(new RegisterAccountViewModel { Email = "new@localhost", Password = Password, ConfirmPassword = Password }));

            var userId = UserId("new@localhost");
            await service.ChangeStatus(new ChangeAccountStatusViewModel { UserId = userId, AccountStatus = AccountStatus.Disabled });
            Assert.Equal("disabled_account", (string)(await _gateway.PasswordGrant("token", "new@localhost", Password))["error"]);
            // The account is reactivated before deletion, so the refusal seen afterwards is
            // deleted_user rather than disabled_account.
            await service.ChangeStatus(new ChangeAccountStatusViewModel { UserId = userId, AccountStatus = AccountStatus.Active });
            await service.DeleteAccountAsync(userId);
            Assert.Equal("deleted_user", (string)(await _gateway.PasswordGrant("token", "new@localhost", Password))["error"]);
        }

        /// <summary>
        /// The account service as the site builds it, over the site's database (the test's App.config names it in
        /// App_Data, as Web.config does), for a signed-in caller.
        /// </summary>
        private AccountService AsUser(string email)
        {
            // DataDirectory is set, with a trailing separator, before the UnitOfWork is built. The
            // caller's id is looked up from the site's database.
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(_gateway.Site, "App_Data") + Path.DirectorySeparatorChar);
            return new AccountService(new UnitOfWork(), new Caller(UserId(email), email));
        }

        private string UserId(string email)
        {
            // Returns null when no user has the address.
            using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(_gateway.Site, "App_Data/Gateway.sqlite")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT Id FROM AspNetUsers WHERE Email = @email";
                command.Parameters.AddWithValue("@email", email);
                return (string)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// A fixed caller identity for AccountService. CompanyId is always null.
        /// </summary>
        private sealed class Caller : ICurrentUserDataService
        {
            public Caller(string userId, string email)
            {
                UserId = new Lazy<string>(() => userId);
                UserName = new Lazy<string>(() => email);
            }

            public Lazy<string> UserId { get; }

            public Lazy<string> UserName { get; }

            public Lazy<int?> CompanyId { get; } = new Lazy<int?>(() => null);
        }

        private async Task<string> SignIn(string email)
        {
            // Creates the user on the fixture's database, then asks for a password grant and
            // returns its access token.
            _gateway.AddUser(email, Password, 0, true);
            return (string)(await _gateway.PasswordGrant("token", email, Password))["access_token"];
        }

        /// <summary>
        /// GET requests are sent without a body. Other methods send body as JSON, or "{}" when it
        /// is null. The bearer header is added only when token is given. The status must equal
        /// expected, and the failure message names the method, path, code and body. An empty body
        /// gives null; otherwise the text is parsed, so a bare true becomes a JValue that can be
        /// cast to bool.
        /// </summary>
        private async Task<JToken> Send(HttpMethod method, string path, string token, object body = null, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var request = new HttpRequestMessage(method, path)
            {
                Content = method == HttpMethod.Get ? null : new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json")
            };
            if (token != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }

            var response = await _gateway.Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
            return text.Length == 0 ? null : JToken.Parse(text);
        }
    }
}
