using Microsoft.AspNet.Identity.EntityFramework;

namespace Zenlelin.Web.Data
{
    /// <summary>
    /// The Gateway's database, named by the connection string "DefaultConnection" of Web.config.
    /// </summary>
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public const string ConnectionStringName = "DefaultConnection";

        public ApplicationDbContext() : base(ConnectionStringName)
        {
        }
    }
}
