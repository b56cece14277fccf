/*
 * Exposes one repository per data area behind a single object, so callers reach users, machines,
 * monitors, files and device categories through one dependency.
 */
namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// The repositories of the Gateway's database.
    /// </summary>
    public interface IUnitOfWork
    {
        IUserRepository UserRepository { get; }

        IMachinesRepository MachinesRepository { get; }

        IMonitorsRepository MonitorsRepository { get; }

        IFilesRepository FilesRepository { get; }

        IDeviceCategoryRepository DeviceCategoryRepository { get; }
    }
}
