using System.ServiceProcess;

namespace RenmeMex.Service.Services
{
    public class MainService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private readonly FileWatcherService _fileWatcherService = new FileWatcherService();
        private readonly AldeLix.Service.Service _service = new AldeLix.Service.Service();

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
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            
        }

       
    }
}
