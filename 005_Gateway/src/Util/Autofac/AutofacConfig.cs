/*
 * Builds the Autofac container for the Gateway. It registers the Web API controllers from this
 * assembly, then logging, the AutoMapper instance, the SignalR hub context, infrastructure
 * singletons and per-dependency services. Last comes an OAuth provider exposed under three edition
 * interfaces. Registrations without a lifetime call get Autofac's default of a new instance per
 * dependency, so only the SingleInstance ones are shared across requests and threads.
 */
using System.Reflection;
using System.Web.Http;
using Autofac;
using Autofac.Integration.WebApi;
using AutoMapper;
using Gateway.Authentication;
using Gateway.Hubs;
using log4net;
using Microsoft.AspNet.SignalR;
using Owin;
using Zenlelin.Infrastructure;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services;
using Zenlelin.Services.Interfaces;
using Zenlelin.Services.Interfaces.Walls;
using Zenlelin.Services.Walls;

namespace Gateway.Util.Autofac
{
    /// <summary>
    /// The Gateway's container: the Web API controllers and every service, repository and provider that exists.
    /// </summary>
    public static class AutofacConfig
    {
        public static IContainer ConfigureContainer(IAppBuilder app, HttpConfiguration config)
        {
            var builder = new ContainerBuilder();

            // Registers only Web API controller types from the executing assembly; MVC controllers
            // are not covered by this call.
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());

            // The logger is named after Startup, so every class that resolves ILog logs under that
            // one name.
            builder.Register(c => LogManager.GetLogger(typeof(Startup))).As<ILog>().SingleInstance();
            // Read from AutoMapperConfig.Mapper at each resolution, so that mapper must be set up
            // before the first controller is built.
            builder.Register(c => AutoMapperConfig.Mapper).As<IMapper>();
            // Looked up from GlobalHost at resolve time, not when the container is built.
            builder.Register(c => GlobalHost.ConnectionManager.GetHubContext<GatewayHub>()).As<IHubContext>();

            // A single UnitOfWork lives for the container's lifetime, so every service that takes
            // one shares it across requests and threads.
            builder.RegisterType<UnitOfWork>().As<IUnitOfWork>().SingleInstance();
            builder.RegisterType<MonitorCache>().As<IMonitorCache>().SingleInstance();
            builder.RegisterType<UserDapperService>().As<IUserDapperService>().SingleInstance();
            // Not a singleton: each consumer gets its own instance.
            builder.RegisterType<CurrentUserDataService>().As<ICurrentUserDataService>();
            builder.RegisterType<DirectoriesCheckerService>().As<IDirectoriesCheckerService>().SingleInstance();

            // Machines, monitors, device categories.
            builder.RegisterType<MachineService>().As<IMachineService>();
            builder.RegisterType<MonitorService>().As<IMonitorService>();
            builder.RegisterType<DeviceCategoriesService>().As<IDeviceCategoriesService>();
            builder.RegisterType<LauncherService>().As<ILauncherService>();
            builder.RegisterType<ClientService>().As<IClientService>();

            // Fleet operations: companies, and Android devices waiting for assignment.
            builder.RegisterType<CompanyService>().As<ICompanyService>();
            builder.RegisterType<AndroidService>().As<IAndroidService>();

            // Content and playback.
            builder.RegisterType<PlaylistService>().As<IPlaylistService>();
            builder.RegisterType<PlayerService>().As<IPlayerService>();
            builder.RegisterType<ScheduleService>().As<IScheduleService>();
            builder.RegisterType<ApplicationService>().As<IApplicationService>();
            builder.RegisterType<MonitorTagService>().As<IMonitorTagService>();

            // Accounts.
            builder.RegisterType<AccountService>().As<IAccountService>();

            // ADB and video walls.
            builder.RegisterType<AdbService>().As<IAdbService>();
            builder.RegisterType<PresetService>().As<IPresetService>();
            builder.RegisterType<SpaceWallManagementService>().As<ISpaceWallManagementService>();
            builder.RegisterType<WallDriversService>().As<IWallDriversService>();
            builder.RegisterType<WallManagementService>().As<IWallManagementService>();

            // Backups.
            builder.RegisterType<BackupService>().As<IBackupService>();

            // Every edition lets any user with an account sign in; none is limited to administrators.
            builder.Register(c => new ApplicationOAuthProvider(c.Resolve<ILog>(), false))
                .As<IAuthAuthorizationServerProviderCommonEdition>()
                .As<IAuthAuthorizationServerProviderDesktopEdition>()
                .As<IAuthAuthorizationServerProviderAndroidEdition>();

            // All registrations must be added before Build, and the caller receives the built
            // container.
            return builder.Build();
        }
    }
}
