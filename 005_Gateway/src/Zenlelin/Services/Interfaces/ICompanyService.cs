/*
 * Declares one query whose result is typed only as object.
 */
using System.Threading.Tasks;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Companies.
    /// </summary>
    public interface ICompanyService
    {
        Task<object> GetAllCompanies();
    }
}
