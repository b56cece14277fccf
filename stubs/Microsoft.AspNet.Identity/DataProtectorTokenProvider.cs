// Stand-in for Microsoft.AspNet.Identity.Owin's DataProtectorTokenProvider (not served here): one-time tokens (password
// reset, e-mail confirmation) holding their creation time, the user's id, the purpose and a stamp of the account,
// protected by a Katana data protector. The stamp is the password hash (the tables have no security stamp), so a
// password change voids every token made before it.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity
{
    public interface IUserTokenProvider<TUser, in TKey> where TUser : IdentityUser
    {
        Task<string> GenerateAsync(string purpose, UserManager<TUser> manager, TUser user);

        Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser> manager, TUser user);
    }
}

namespace Microsoft.AspNet.Identity.Owin
{
    public class DataProtectorTokenProvider<TUser> : IUserTokenProvider<TUser, string> where TUser : IdentityUser
    {
        public DataProtectorTokenProvider(IDataProtector protector)
        {
            Protector = protector ?? throw new ArgumentNullException(nameof(protector));
        }

        public IDataProtector Protector { get; }

        public TimeSpan TokenLifespan { get; set; } = TimeSpan.FromDays(1);

        public Task<string> GenerateAsync(string purpose, UserManager<TUser> manager, TUser user)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(DateTimeOffset.UtcNow.UtcTicks);
                writer.Write(user.Id);
                writer.Write(purpose ?? "");
                writer.Write(user.PasswordHash ?? "");
            }

            return Task.FromResult(Convert.ToBase64String(Protector.Protect(stream.ToArray())));
        }

        public Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser> manager, TUser user)
        {
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(Protector.Unprotect(Convert.FromBase64String(token)))))
                {
                    var created = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                    return Task.FromResult(created + TokenLifespan >= DateTimeOffset.UtcNow && reader.ReadString() == user.Id
                        && reader.ReadString() == (purpose ?? "") && reader.ReadString() == (user.PasswordHash ?? ""));
                }
            }
            catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is IOException || e is ArgumentException)
            {
                return Task.FromResult(false);
            }
        }
    }
}
