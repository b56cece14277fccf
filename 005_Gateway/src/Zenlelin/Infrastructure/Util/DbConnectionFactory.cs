using System.Configuration;
using System.Data;
using Mono.Data.Sqlite;
using Zenlelin.Web.Data;

namespace Zenlelin.Infrastructure.Util
{
    /// <summary>
    /// Opens connections to the Gateway's SQLite database (Web.config's "DefaultConnection").
    /// </summary>
    public static class DbConnectionFactory
    {
        public static IDbConnection Open()
        {
            var connection = new SqliteConnection(ConfigurationManager.ConnectionStrings[ApplicationDbContext.ConnectionStringName].ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
