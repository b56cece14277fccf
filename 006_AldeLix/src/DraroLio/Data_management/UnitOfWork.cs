/*
 * Gives one access point to the schedules, screens and applications repositories, creating each on
 * first request and returning that same instance on later requests from this object.
 */
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Data_management.Repositories;

namespace AldeLix.DraroLio.Data_management
{
    public class UnitOfWork : IUnitOfWork
    {
        #region Repositories

        private IApplicationsRepository _applicationRepository;
        private ISchedulesRepository _schedulesRepository;
        private IScreensRepository _screensRepository;

        public ISchedulesRepository SchedulesRepository
        {
            // Created only while the field is null; without locking, two threads reading it first
            // at the same moment could each build an instance.
            get { return _schedulesRepository ?? (_schedulesRepository = new SchedulesRepository()); }
        }

        public IScreensRepository ScreensRepository
        {
            get { return _screensRepository ?? (_screensRepository = new ScreensRepository()); }
        }

        public IApplicationsRepository ApplicationsRepository
        {
            get { return _applicationRepository ?? (_applicationRepository = new ApplicationsRepository()); }
        }

        #endregion

        public UnitOfWork()
        {
        }
    }
}
