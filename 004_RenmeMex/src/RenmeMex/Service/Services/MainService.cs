/*
 * Hosts the file watcher and the client service in one Windows service. Both are started in that
 * order when the service starts and stopped in the same order when it stops.
 */
using System.ServiceProcess;
using RenmeMex.Service.Services;

namespace RenmeMex.Service.Services
{
    public class MainService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private readonly FileWatcherService _fileWatcherService = new FileWatcherService();
        private readonly Client.Service.Service _service = new Client.Service.Service();

        protected override void OnStart(string[] args)
        {
            _fileWatcherService.Start(args);
            _service.Start(args);
        }

        protected override void OnStop()
        {
            _fileWatcherService.Stop();
            _service.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            // components is disposed only when it has been set.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
