/*
 * Every change goes through GetCategoryAsync first, so an unknown id raises
 * RecordNotFoundException before anything is written. Every name passes through CheckName, which
 * rejects blank input and trims the rest. Sharing adds the user relation, optionally shares each
 * machine of the category through MachineService.ShareMachineAsync on the same unit of work, and
 * only then notifies that user's SignalR group.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.DeviceCategoriesViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Device categories over the Gateway's database: made by the current user, shared with users together with
    /// their machines.
    /// </summary>
    public class DeviceCategoriesService : IDeviceCategoriesService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IHubContext _hubContext;

        public DeviceCategoriesService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _hubContext = hubContext;
        }

        public Task CreateCategoryAsync(CreateCategoryViewModel category)
        {
            // CheckName runs before AddAsync is called, so "  Lobby  " is stored as "Lobby" and a
            // whitespace-only name stores nothing.
            return _unitOfWork.DeviceCategoryRepository.AddAsync(new DeviceCategory { Name = CheckName(category.Name), UserId = _currentUser.UserId.Value });
        }

        public async Task<object> GetAllCategoriesByUserAsync(string userId)
        {
            return await _unitOfWork.DeviceCategoryRepository.GetByUserAsync(userId);
        }

        public Task<object> GetAllCategoriesByCurrentUserAsync()
        {
            return GetAllCategoriesByUserAsync(_currentUser.UserId.Value);
        }

        public async Task DeleteCategoryAsync(int id)
        {
            // The loaded entity is discarded; the call makes a missing id throw instead of
            // silently deleting nothing.
            await GetCategoryAsync(id);
            await _unitOfWork.DeviceCategoryRepository.DeleteAsync(id);
        }

        public async Task UpdateCategoryAsync(UpdateCategoryViewModel category)
        {
            // Only Name changes; every other field keeps its stored value.
            var stored = await GetCategoryAsync(category.Id);
            stored.Name = CheckName(category.Name);
            await _unitOfWork.DeviceCategoryRepository.UpdateAsync(stored);
        }

        /// <summary>
        /// The user gets the category and, if asked, every machine in it with its monitors.
        /// </summary>
        public async Task ShareDeviceCategoryWithUserAsync(UserDeviceCategoryRelation relation, bool shareMachines)
        {
            await GetCategoryAsync(relation.CategoryId);
            await _unitOfWork.DeviceCategoryRepository.AddUserDeviceCategoryRelationAsync(relation);
            // Without machine sharing the method returns before the notification, so the user's
            // group is not told.
            if (!shareMachines)
            {
                return;
            }

            // Machines are shared one at a time, in order. An exception stops the loop and leaves
            // the relation and the earlier shares in place.
            foreach (var physicalAddress in await _unitOfWork.MachinesRepository.GetAddressesByCategoryAsync(relation.CategoryId))
            {
                await MachineService.ShareMachineAsync(_unitOfWork, physicalAddress, relation.UserId);
            }

            // The group name is the user id itself.
            await _hubContext.Clients.Group(relation.UserId).ScreenCacheChanged();
        }

        private async Task<DeviceCategory> GetCategoryAsync(int id)
        {
            return await _unitOfWork.DeviceCategoryRepository.GetOneAsync(id)
                ?? throw new RecordNotFoundException(ExceptionMessagesWebConstants.DeviceCategoryNotFound);
        }

        private static string CheckName(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("Name not specified") : name.Trim();
        }
    }
}
