/*
 * Serves lookup data for admin screens by forwarding to two injected services and wrapping each
 * result in 200 OK. Both routes are full paths in their Route attributes, because the class has no
 * prefix.
 */
namespace Gateway.Areas.Admin.Controllers
{
    using System.Threading.Tasks;
    using System.Web.Http;
    using Filters;
    using Zenlelin.Domain.Core.Entities;
    using Zenlelin.Services.Interfaces;

    [CustomAuthorize(Roles = "Category Manager,Administrator")]
    public class AdminUtilsController : ApiController
    {
        private readonly ICompanyService _companyService;
        private readonly IMachineService _machineService;


        public AdminUtilsController(ICompanyService companyService, IMachineService machineService)
        {
            _companyService = companyService;
            _machineService = machineService;
        }

 
        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        /// <summary>
        /// Carries an Administrator-only attribute on top of the class-level one that names both
        /// roles.
        /// </summary>
        [HttpGet]
        [CustomAuthorize(Roles = "Administrator")]
        [Route("api/Admin/AdminUtils/GetCompanies")]
        public async Task<IHttpActionResult> GetCompanies()
        {
            var result = await _companyService.GetAllCompanies();
            
            return Ok(result);
        }

        [HttpGet]
        [Route("api/Admin/AdminUtils/GetMachines")]
        public async Task<IHttpActionResult> GetMachines()
        {
            // No user id is passed from here, because the service call takes no arguments.
            var result = await _machineService.GetMachinesByUserAsync();
            return Ok(result);
        }
    }
}
