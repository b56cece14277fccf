using System;
using Dapper;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// User look-ups made with Dapper over the Gateway's database.
    /// </summary>
    public class UserDapperService : IUserDapperService
    {
        /// <summary>
        /// A token no longer stands for the account once the account is gone, deleted or disabled, or its password
        /// changed after the token was issued (the sign-in time carries whole seconds).
        /// </summary>
        public bool CheckIfUserMustRelogin(string userId, DateTime logTime)
        {
            using (var connection = DbConnectionFactory.Open())
            {
                var user = connection.QueryFirstOrDefault<(bool IsActive, AccountStatus AccountStatus, DateTime LastPasswordUpdateDate)>(
                    "SELECT IsActive, AccountStatus, LastPasswordUpdateDate FROM AspNetUsers WHERE Id = @userId", new { userId });
                if (user == default)
                {
                    return true;
                }

                var passwordUpdated = user.LastPasswordUpdateDate.AddTicks(-(user.LastPasswordUpdateDate.Ticks % TimeSpan.TicksPerSecond));
                return !user.IsActive || user.AccountStatus == AccountStatus.Disabled || passwordUpdated > logTime;
            }
        }
    }
}
