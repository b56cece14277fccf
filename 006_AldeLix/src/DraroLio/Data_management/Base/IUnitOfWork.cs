/*
 * Exposes the schedules, screens and applications repositories together through one object.
 */
namespace AldeLix.DraroLio.Data_management.Base
{
    public interface IUnitOfWork
    {
        ISchedulesRepository SchedulesRepository { get; }
        IScreensRepository ScreensRepository { get; }
        IApplicationsRepository ApplicationsRepository { get; }
        

    }
}
