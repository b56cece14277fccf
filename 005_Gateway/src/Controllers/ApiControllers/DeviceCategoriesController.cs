/*
 * Exposes create, list, update, delete and share operations on device categories under
 * api/DeviceCategories. Each action forwards its input to IDeviceCategoriesService and answers
 * 200. The class carries no authorization attribute, so each action sets its own CustomAuthorize.
 * Changes, sharing and listing another user's categories name the two roles in the Roles string,
 * while listing the current user's categories and the OPTIONS handler use CustomAuthorize with no
 * roles.
 */
using Gateway.Filters;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.DeviceCategoriesViewModels;
using Zenlelin.Services.Interfaces;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
    /// <summary>
    /// Device Categories Controller.
    /// </summary>
    [RoutePrefix("api/DeviceCategories")]
    public class DeviceCategoriesController : ApiController
    {
        private readonly IDeviceCategoriesService _deviceCategoriesService;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="deviceCategoriesService">The device categories service.</param>
        public DeviceCategoriesController(IDeviceCategoriesService deviceCategoriesService)
        {
            _deviceCategoriesService = deviceCategoriesService;
        }

        /// <summary>
        /// Answers OPTIONS requests with a null body and performs no other work.
        /// </summary>
        [HttpOptions]
        [CustomAuthorize]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpPost]
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("CreateCategory")]
        public async Task<IHttpActionResult> CreateCategory([FromBody]CreateCategoryViewModel category)
        {
            await _deviceCategoriesService.CreateCategoryAsync(category);
            return Ok();
        }

        [HttpGet]
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("GetAllCategoriesByUser")]
        public async Task<IHttpActionResult> GetAllCategoriesByUser(string userId)
        {
            // userId comes from the query, so a caller holding one of the listed roles can read
            // another user's categories.
            var result = await _deviceCategoriesService.GetAllCategoriesByUserAsync(userId);
            return Ok(result);
        }

        /// <summary>
        /// This shares its C# name with the action above but has a different route and no
        /// parameter: the controller passes no user id, and no role is named.
        /// </summary>
        [HttpGet]
        [CustomAuthorize]
        [Route("GetAllCategoriesByCurrentUser")]
        public async Task<IHttpActionResult> GetAllCategoriesByUser()
        {
            var result = await _deviceCategoriesService.GetAllCategoriesByCurrentUserAsync();
            return Ok(result);
        }

        [HttpDelete]
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("DeleteCategory")]
        public async Task<IHttpActionResult> DeleteCategory(int id)
        {
            // On this DELETE, id is bound from the query string.
            await _deviceCategoriesService.DeleteCategoryAsync(id);

            return Ok();
        }

        [HttpPut]
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("UpdateCategory")]
        public async Task<IHttpActionResult> UpdateCategory(UpdateCategoryViewModel category)
        {
            await _deviceCategoriesService.UpdateCategoryAsync(category);

            return Ok();
        }

        [HttpPost]
        [CustomAuthorize(Roles = "Category Manager,Administrator")]
        [Route("ShareDeviceCategoryWithUser")]
        public async Task<IHttpActionResult> ShareDeviceCategoryWithUser([FromBody]UserDeviceCategoryRelation relation)
        {
            // The relation is read from the body and passed on with a fixed true argument.
            await _deviceCategoriesService.ShareDeviceCategoryWithUserAsync(relation, true);
            return Ok();
        }
    }
}
