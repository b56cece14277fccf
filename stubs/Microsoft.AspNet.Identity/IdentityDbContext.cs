// Stand-in for Microsoft.AspNet.Identity.EntityFramework's IdentityDbContext (not served here, nor is SQL Server):
// the Identity tables in a SQLite database through Mono.Data.Sqlite. The name given is a connection-string name from
// the application's config, or else a connection string itself. As Entity Framework does, a connection is opened
// for each operation and closed after it.
using System.Configuration;
using System.Data;
using Mono.Data.Sqlite;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityDbContext<TUser> where TUser : IdentityUser
    {
        private readonly string _connectionString;

        public IdentityDbContext(string nameOrConnectionString)
        {
            _connectionString = ConfigurationManager.ConnectionStrings[nameOrConnectionString]?.ConnectionString ?? nameOrConnectionString;
        }

        public IdentityDbContext(string nameOrConnectionString, bool throwIfV1Schema) : this(nameOrConnectionString)
        {
        }

        internal IDbConnection OpenConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }
    }
}
