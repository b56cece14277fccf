/*
 * Creates the schema in the SQLite database from DbConnectionFactory only when the AspNetUsers
 * table is absent. It then seeds one administrator through Identity only when that table has no
 * rows and both settings are non-empty. Calling it again on a seeded database changes nothing.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Web.Data;

namespace Zenlelin.Infrastructure.Util
{
    /// <summary>
    /// Creates the Gateway's database from App_Data/schema.sql when it has no tables, and the first administrator
    /// from the install's settings in Web.config (the wizard's UserEmailHelper, UserPasswordHelper) when it has no user.
    /// </summary>
    public static class DatabaseInitializer
    {
        public static void EnsureCreated(string schemaPath)
        {
            using (var connection = DbConnectionFactory.Open())
            {
                // The AspNetUsers table stands for the whole schema: once it exists, the script is
                // never run again, so later edits to the script do not reach an existing database.
                if (connection.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'AspNetUsers'") == 0)
                {
                    connection.Execute(File.ReadAllText(schemaPath));
                }

                // Any existing user, administrator or not, stops the seeding.
                if (connection.ExecuteScalar<long>("SELECT COUNT(*) FROM AspNetUsers") > 0)
                {
                    return;
                }
            }

            var email = ConfigurationManager.AppSettings["UserEmailHelper"];
            var password = ConfigurationManager.AppSettings["UserPasswordHelper"];
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return;
            }

            using (var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(new ApplicationDbContext())))
            {
                var admin = new ApplicationUser
                {
                    UserName = email,
                    Email = email,
                    EmailConfirmed = true,
                    AccountStatus = AccountStatus.Active,
                    IsActive = true,
                    LastPasswordUpdateDate = DateTime.Now
                };
                // The Dapper connection is already closed here, and the user manager works through
                // its own context. The role is added by the user's id only after the creation call
                // returns.
                userManager.CreateAsync(admin, password).GetAwaiter().GetResult();
                userManager.AddToRoleAsync(admin.Id, "Administrator").GetAwaiter().GetResult();
            }
        }
    }
}
