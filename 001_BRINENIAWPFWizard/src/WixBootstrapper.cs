using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using BRINENIA.WPFWizard;
using BRINENIA.WPFWizard.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(WixBootstrapper))]

namespace BRINENIA.WPFWizard
{
    /// <summary>
    /// The Burn bootstrapper application: shows the wizard, or with no display (the "/s" 004 uses to
    /// update a client) installs straight away; it chooses the prerequisite packages by
    /// PackageConfiguration's rules when Burn plans them.
    /// </summary>
    public class WixBootstrapper : BootstrapperApplication
    {
        private readonly ManualResetEvent _finished = new ManualResetEvent(false);

        public WizardViewModel WizardViewModel { get; private set; }

        private bool IsSilent => Command.Display != Display.Full;

        protected override void Run()
        {
            WizardViewModel = new WizardViewModel(this);
            Engine.Detect();
            if (IsSilent)
            {
                _finished.WaitOne();
                Engine.Quit(WizardViewModel.Status);
            }
            else
            {
                ShowWizard();
            }
        }

        /// <summary>
        /// Runs the window on this thread until it is closed; closing it before the end cancels the setup.
        /// </summary>
        private void ShowWizard()
        {
            var wizardView = new WizardView(WizardViewModel);
            wizardView.Closed += (sender, e) =>
            {
                WizardViewModel.Close();
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            };
            wizardView.Show();
            Dispatcher.Run();
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            base.OnDetectComplete(args);
            if (args.Status < 0)
            {
                Finish(args.Status);
            }
            else if (IsSilent)
            {
                WizardViewModel.ExecutedAction = Command.Action;
                Engine.Plan(Command.Action);
            }
        }

        /// <summary>
        /// A package with a rule in PackageConfiguration is installed only when its rule holds for the
        /// wizard's configuration; the others keep what Burn asks for.
        /// </summary>
        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            base.OnPlanPackageBegin(args);
            var package = PackageConfiguration.PackageList.FirstOrDefault(p => p.Id == args.PackageId);
            if (package != null && args.State == RequestState.Present &&
                !package.IsRequired(WizardViewModel.PackageCombinationConfiguration))
            {
                args.State = RequestState.None;
            }
            CancelIfRequested(args);
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            base.OnPlanComplete(args);
            if (args.Status < 0)
            {
                Finish(args.Status);
            }
            else
            {
                Engine.Apply(IntPtr.Zero);
            }
        }

        protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            base.OnExecutePackageBegin(args);
            CancelIfRequested(args);
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            base.OnApplyComplete(args);
            WizardViewModel.RestartRequired = args.Restart == ApplyRestart.RestartRequired;
            Finish(args.Status);
        }

        /// <summary>
        /// A restart the user confirmed on the finish page is done when Burn shuts down.
        /// </summary>
        protected override void OnShutdown(ShutdownEventArgs args)
        {
            base.OnShutdown(args);
            if (WizardViewModel?.RestartConfirmed == true)
            {
                args.Result = Result.Restart;
            }
        }

        private void CancelIfRequested(ResultEventArgs args)
        {
            if (WizardViewModel.Canceled)
            {
                args.Result = Result.Cancel;
            }
        }

        private void Finish(int status)
        {
            WizardViewModel.Status = status;
            if (WizardViewModel.IsClosed)
            {
                Engine.Quit(status);
            }
            else if (IsSilent)
            {
                _finished.Set();
            }
            else
            {
                WizardViewModel.CurrentPage = status < 0 ? WizardPage.FinishError : WizardPage.Finish;
            }
        }
    }
}
