using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// The companies users belong to (Companies, referred to by AspNetUsers.CompanyId).
    /// </summary>
    public class CompanyService : ICompanyService
    {
        public Task<object> GetAllCompanies()
        {
            return Task.FromResult<object>(Query(c => c.Query("SELECT Id, Name FROM Companies ORDER BY Name").ToList()));
        }
    }
}
