/*
 * Handles wall presets for a machine identified by its physical address. The actions start package
 * creation, refresh, apply and notify a user, and they create, read, delete and retitle stored
 * presets. Each action forwards its bound arguments to IPresetService and returns 200 OK, with the
 * service's presets as the body where it returns them. Parameters carry data annotation
 * attributes, but no action here reads ModelState.
 */
namespace Gateway.Areas.Walls.Controllers
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;
    using Filters;
    using Zenlelin.Services.Interfaces.Walls;

    [CustomAuthorize]
    [RoutePrefix("api/walls/presets")]
    public class PresetsController : ApiController
    {
        private readonly IPresetService _presetService;

        public PresetsController(IPresetService presetService)
        {
            _presetService = presetService;
        }

        /// <summary>
        /// The physical address pattern accepts 10 to 12 hexadecimal digits of either case with no
        /// separators. For example, 00A1B2C3D4E5 matches, but 00-A1-B2-C3-D4-E5 does not.
        /// </summary>
        [HttpGet]
        [Route("start-creation/{physicalAddress}")]
        public async Task<IHttpActionResult> StartPresetPackageCreationAsync([Required][RegularExpression("^[a-fA-F0-9]{10,12}$")] string physicalAddress)
        {
            await _presetService.StartPresetPackageCreationAsync(physicalAddress);
            return Ok();
        }

        [HttpGet]
        [Route("refresh-preset/{physicalAddress}")]
        public async Task<IHttpActionResult> RefreshPresetAsync([Required][RegularExpression("^[a-fA-F0-9]{10,12}$")]  string physicalAddress)
        {
            await _presetService.RefreshPresetAsync(physicalAddress);
            return Ok();
        }

        /// <summary>
        /// userId comes from the path, and preset, a complex type, comes from the request body.
        /// </summary>
        [HttpPost]
        [Route("notify-user-with-preset/{userId}")]
        public async Task<IHttpActionResult> NotifyUserWithPresetAsync([Required]string userId, [Required] PresetViewModel preset)
        {
            await _presetService.NotifyUserWithPresetAsync(userId, preset);
            return Ok();
        }

        [HttpPost]
        [Route("apply/{physicalAddress}")]
        public async Task<IHttpActionResult> ApplyPresetAsync([Required][RegularExpression("^[a-fA-F0-9]{10,12}$")] string physicalAddress, [Required]PresetViewModel preset)
        {
            await _presetService.ApplyPresetAsync(physicalAddress, preset);
            return Ok();
        }

        /// <summary>
        /// The empty route makes this the POST on the prefix itself. The save-presets route below
        /// takes a list, so several presets can be created in one call.
        /// </summary>
        [HttpPost]
        [Route("")]
        public async Task<IHttpActionResult> CreatePresetAsync([Required][FromBody]CreatePresetViewModel createPresetViewModel)
        {
            PresetViewModel preset = await _presetService.CreatePresetAsync(createPresetViewModel);
            return Ok(preset);
        }

        [HttpPost]
        [Route("save-presets")]
        public async Task<IHttpActionResult> CreatePresetsAsync([Required][FromBody]IEnumerable<CreatePresetViewModel> createPresetViewModels)
        {
            IEnumerable<PresetViewModel> presets = await _presetService.CreatePresetsAsync(createPresetViewModels);
            return Ok(presets);
        }

        /// <summary>
        /// The single/ segment keeps this GET apart from the one-segment physical address route
        /// below. Range(0, int.MaxValue) admits 0 and every positive int.
        /// </summary>
        [HttpGet]
        [Route("single/{id}")]
        public async Task<IHttpActionResult> GetPresetByIdAsync([Required][Range(0, int.MaxValue)]int id)
        {
            PresetViewModel preset = await _presetService.GetPresetById(id);
            return Ok(preset);
        }

        [HttpGet]
        [Route("{physicalAddress}")]
        public async Task<IHttpActionResult> GetPresetsByMachineAsync([Required][RegularExpression("^[a-fA-F0-9]{10,12}$")] string physicalAddress)
        {
            IEnumerable<PresetViewModel> presets = await _presetService.GetPresetsByMachine(physicalAddress);
            return Ok(presets);
        }

        /// <summary>
        /// DELETE and PUT share the {id} template with the GET by physical address and differ from
        /// it only by verb.
        /// </summary>
        [HttpDelete]
        [Route("{id}")]
        public async Task<IHttpActionResult> DeletePresetByIdAsync([Required][Range(0, int.MaxValue)]int id)
        {
            await _presetService.DeletePresetByIdAsync(id);
            return Ok();
        }

        /// <summary>
        /// title comes from the query string rather than the body, and StringLength(50) sets a
        /// limit of 50 characters.
        /// </summary>
        [HttpPut]
        [Route("{id}")]
        public async Task<IHttpActionResult> UpdatePresetTitleAsync([Required][Range(0, int.MaxValue)]int id, [Required][StringLength(50)][FromUri] string title)
        {
            await _presetService.UpdatePresetTitleAsync(id, title);
            return Ok();
        }
    }
}
