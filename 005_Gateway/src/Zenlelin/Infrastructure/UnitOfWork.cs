using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Infrastructure.Repositories;

namespace Zenlelin.Infrastructure
{
    /// <summary>
    /// The Gateway's repositories. Each opens a connection per operation, so one instance serves every thread.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        public IUserRepository UserRepository { get; } = new UserRepository();

        public IMachinesRepository MachinesRepository { get; } = new MachinesRepository();

        public IMonitorsRepository MonitorsRepository { get; } = new MonitorsRepository();

        public IFilesRepository FilesRepository { get; } = new FilesRepository();

        public IDeviceCategoryRepository DeviceCategoryRepository { get; } = new DeviceCategoryRepository();
    }
}
