// Stand-in for Katana's Microsoft.Owin.Security (not served here): authentication tickets and their properties, ticket
// protection (serialized, AES-encrypted and HMAC-signed with a key from Web.config's machineKey or, as IIS does with
// AutoGenerate, a generated key kept for the site), the token provider contracts and contexts, the provider base contexts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Configuration;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        const string IssuedKey = ".issued", ExpiresKey = ".expires";

        public AuthenticationProperties() : this(null) { }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; }

        public DateTimeOffset? IssuedUtc { get => GetDate(IssuedKey); set => SetDate(IssuedKey, value); }
        public DateTimeOffset? ExpiresUtc { get => GetDate(ExpiresKey); set => SetDate(ExpiresKey, value); }

        // kept in the dictionary as RFC 1123 dates, so they travel with the ticket and the token response
        DateTimeOffset? GetDate(string key) =>
            Dictionary.TryGetValue(key, out string text) && DateTimeOffset.TryParseExact(text, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTimeOffset value)
                ? value : (DateTimeOffset?)null;

        void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue) Dictionary[key] = value.Value.ToString("r", CultureInfo.InvariantCulture);
            else Dictionary.Remove(key);
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    // In place of DPAPI (Windows only): the application's purposes under the site's key below.
    public class DpapiDataProtectionProvider : IDataProtectionProvider
    {
        readonly string appName;

        public DpapiDataProtectionProvider(string appName) { this.appName = appName; }

        public IDataProtector Create(params string[] purposes) => KeyDataProtectionProvider.Site.Create(new[] { appName }.Concat(purposes).ToArray());
    }

    // One master key per site; each purpose gets its own encryption and signing keys derived from it.
    public class KeyDataProtectionProvider : IDataProtectionProvider
    {
        static readonly Lazy<KeyDataProtectionProvider> site = new Lazy<KeyDataProtectionProvider>(() => new KeyDataProtectionProvider(SiteKey()));
        readonly byte[] masterKey;

        public KeyDataProtectionProvider(byte[] masterKey) { this.masterKey = masterKey; }

        public static KeyDataProtectionProvider Site => site.Value;

        public IDataProtector Create(params string[] purposes)
        {
            string purpose = string.Join("\0", purposes);
            using (var hmac = new HMACSHA256(masterKey))
                return new Protector(hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + "\0encryption")), hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + "\0validation")));
        }

        // Web.config's <machineKey> when it names keys (looked for only in a site's domain: elsewhere System.Web's first use
        // puts the web configuration in place of the process's own); else a random key generated once for this site and kept
        // under the user's local application data (what IIS does for AutoGenerate,IsolateApps).
        static byte[] SiteKey()
        {
            var machineKey = AppDomain.CurrentDomain.GetData(".appPath") != null ? WebConfigurationManager.GetSection("system.web/machineKey") as MachineKeySection : null;
            if (machineKey != null && !machineKey.DecryptionKey.StartsWith("AutoGenerate", StringComparison.OrdinalIgnoreCase))
                using (var sha = SHA256.Create())
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(machineKey.ValidationKey + ":" + machineKey.DecryptionKey));
            string site;
            using (var sha = SHA256.Create())
                site = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory))).Replace("-", "").Substring(0, 16);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Microsoft.Owin", "Keys");
            string file = Path.Combine(dir, site + ".key");
            Directory.CreateDirectory(dir);
            if (!File.Exists(file))
            {
                var key = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
                try { using (var f = new FileStream(file, FileMode.CreateNew)) f.Write(key, 0, key.Length); }
                catch (IOException) { } // another process wrote it first: use that one
            }
            return File.ReadAllBytes(file);
        }

        // AES-256-CBC with a random IV, then HMAC-SHA256 over IV and cipher text: iv | cipher | mac.
        sealed class Protector : IDataProtector
        {
            readonly byte[] encryptionKey, validationKey;

            public Protector(byte[] encryptionKey, byte[] validationKey)
            {
                this.encryptionKey = encryptionKey;
                this.validationKey = validationKey;
            }

            public byte[] Protect(byte[] userData)
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = encryptionKey;
                    aes.GenerateIV();
                    byte[] cipher;
                    using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);
                    byte[] body = aes.IV.Concat(cipher).ToArray();
                    using (var hmac = new HMACSHA256(validationKey)) return body.Concat(hmac.ComputeHash(body)).ToArray();
                }
            }

            public byte[] Unprotect(byte[] protectedData)
            {
                if (protectedData.Length < 16 + 16 + 32) throw new CryptographicException("The data is too short.");
                byte[] body = protectedData.Take(protectedData.Length - 32).ToArray(), mac = protectedData.Skip(body.Length).ToArray();
                byte[] expected;
                using (var hmac = new HMACSHA256(validationKey)) expected = hmac.ComputeHash(body);
                int diff = 0;
                for (int i = 0; i < 32; i++) diff |= expected[i] ^ mac[i];
                if (diff != 0) throw new CryptographicException("The signature does not match.");
                using (var aes = Aes.Create())
                {
                    aes.Key = encryptionKey;
                    aes.IV = body.Take(16).ToArray();
                    using (var decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(body, 16, body.Length - 16);
                }
            }
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    // A ticket as URL-safe text: serialized (identity, claims, properties), then protected.
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        const int FormatVersion = 1;
        readonly IDataProtector protector;

        public TicketDataFormat(IDataProtector protector) { this.protector = protector; }

        public string Protect(AuthenticationTicket data) => Base64UrlEncode(protector.Protect(Serialize(data)));

        // null for anything that is not a ticket this site protected for this purpose
        public AuthenticationTicket Unprotect(string protectedText)
        {
            // Only format, cryptographic and I/O errors give null here, and other exceptions
            // propagate, unlike Katana's SecureDataFormat, which returns null for any exception.
            try { return string.IsNullOrEmpty(protectedText) ? null : Deserialize(protector.Unprotect(Base64UrlDecode(protectedText))); }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is IOException) { return null; }
        }

        /// <summary>
        /// The byte layout is this stub's own, uncompressed and at format version 1, unlike
        /// Katana's TicketSerializer, which compresses its output, so tickets written by one are
        /// not read by the other.
        /// </summary>
        static byte[] Serialize(AuthenticationTicket ticket)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    ClaimsIdentity identity = ticket.Identity;
                    writer.Write(FormatVersion);
                    writer.Write(identity.AuthenticationType ?? "");
                    writer.Write(identity.NameClaimType);
                    writer.Write(identity.RoleClaimType);
                    writer.Write(identity.Claims.Count());
                    foreach (Claim claim in identity.Claims)
                    {
                        writer.Write(claim.Type);
                        writer.Write(claim.Value);
                        writer.Write(claim.ValueType);
                        writer.Write(claim.Issuer);
                    }
                    writer.Write(ticket.Properties.Dictionary.Count);
                    foreach (var property in ticket.Properties.Dictionary)
                    {
                        writer.Write(property.Key);
                        writer.Write(property.Value ?? "");
                    }
                }
                return stream.ToArray();
            }
        }

        static AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                if (reader.ReadInt32() != FormatVersion) return null;
                string authenticationType = reader.ReadString(), nameClaimType = reader.ReadString(), roleClaimType = reader.ReadString();
                var claims = new List<Claim>();
                for (int i = reader.ReadInt32(); i > 0; i--)
                {
                    string type = reader.ReadString(), value = reader.ReadString(), valueType = reader.ReadString(), issuer = reader.ReadString();
                    claims.Add(new Claim(type, value, valueType, issuer));
                }
                var properties = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = reader.ReadInt32(); i > 0; i--) properties[reader.ReadString()] = reader.ReadString();
                var identity = new ClaimsIdentity(claims, authenticationType.Length == 0 ? null : authenticationType, nameClaimType, roleClaimType);
                return new AuthenticationTicket(identity, new AuthenticationProperties(properties));
            }
        }

        static string Base64UrlEncode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] Base64UrlDecode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64 + new string('=', (4 - base64.Length % 4) % 4));
        }
    }
}

namespace Microsoft.Owin.Security.Provider
{
    public abstract class BaseContext
    {
        protected BaseContext(IOwinContext context) { OwinContext = context; }

        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public IOwinResponse Response => OwinContext.Response;
    }

    public abstract class BaseContext<TOptions> : BaseContext
    {
        protected BaseContext(IOwinContext context, TOptions options) : base(context) { Options = options; }

        public TOptions Options { get; }
    }

    // A context the provider validates, or rejects with an error code.
    public abstract class BaseValidatingContext<TOptions> : BaseContext<TOptions>
    {
        protected BaseValidatingContext(IOwinContext context, TOptions options) : base(context, options) { }

        public bool IsValidated { get; private set; }
        public bool HasError { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public virtual void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error) => SetError(error, null);

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            Rejected();
            HasError = true;
        }
    }

    public abstract class BaseValidatingTicketContext<TOptions> : BaseValidatingContext<TOptions>
    {
        protected BaseValidatingTicketContext(IOwinContext context, TOptions options, AuthenticationTicket ticket) : base(context, options)
        {
            Ticket = ticket;
        }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    using Microsoft.Owin.Security.Provider;

    public interface IAuthenticationTokenProvider
    {
        void Create(AuthenticationTokenCreateContext context);
        Task CreateAsync(AuthenticationTokenCreateContext context);
        void Receive(AuthenticationTokenReceiveContext context);
        Task ReceiveAsync(AuthenticationTokenReceiveContext context);
    }

    public class AuthenticationTokenCreateContext : BaseContext
    {
        readonly ISecureDataFormat<AuthenticationTicket> format;

        public AuthenticationTokenCreateContext(IOwinContext context, ISecureDataFormat<AuthenticationTicket> format, AuthenticationTicket ticket) : base(context)
        {
            this.format = format;
            Ticket = ticket;
        }

        public string Token { get; private set; }
        public AuthenticationTicket Ticket { get; }

        public string SerializeTicket() => format.Protect(Ticket);

        public void SetToken(string tokenValue) => Token = tokenValue;
    }

    public class AuthenticationTokenReceiveContext : BaseContext
    {
        readonly ISecureDataFormat<AuthenticationTicket> format;

        public AuthenticationTokenReceiveContext(IOwinContext context, ISecureDataFormat<AuthenticationTicket> format, string token) : base(context)
        {
            this.format = format;
            Token = token;
        }

        public string Token { get; }
        public AuthenticationTicket Ticket { get; private set; }

        public void DeserializeTicket(string protectedData) => Ticket = format.Unprotect(protectedData);

        public void SetTicket(AuthenticationTicket ticket) => Ticket = ticket;
    }
}
