using System;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// User look-ups made with Dapper.
    /// </summary>
    public interface IUserDapperService
    {
        /// <summary>
        /// Whether a token issued at <paramref name="logTime"/> no longer stands for the account as it is now.
        /// </summary>
        bool CheckIfUserMustRelogin(string userId, DateTime logTime);
    }
}
