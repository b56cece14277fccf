using BRINENIA.Domain;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BRINENIA.WPFWizard.Views
{
    /// <summary>
    /// State of one run of the wizard: the configuration, the page shown, and the outcome the finish
    /// pages report and quit with. It names no WPF type, so the silent install runs without one.
    /// </summary>
    public class WizardViewModel : BootstrapperAwareViewModel
    {
        /// <summary>
        /// ERROR_INSTALL_USEREXIT, the exit code of a run cancelled before anything was applied.
        /// </summary>
        public const int UserExitCode = 1602;

        private WizardPage _currentPage;
        private bool _quit;

        public WizardViewModel(WixBootstrapper bootstrapper) : base(bootstrapper)
        {
            PackageCombinationConfiguration = new PackageCombinationConfiguration(bootstrapper.Engine);
        }

        public PackageCombinationConfiguration PackageCombinationConfiguration { get; }

        /// <summary>
        /// The HRESULT the last engine phase ended with; 0 after a successful install.
        /// </summary>
        public int Status { get; set; }

        public bool RestartRequired { get; set; }

        public bool RestartConfirmed { get; set; }

        public bool Canceled { get; private set; }

        public bool IsClosed { get; private set; }

        public LaunchAction ExecutedAction { get; set; }

        public WizardPage CurrentPage
        {
            get => _currentPage;
            set
            {
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
            }
        }

        /// <summary>
        /// Leaving the last settings page starts planning the install.
        /// </summary>
        public void GoToNextPage()
        {
            CurrentPage++;
            if (CurrentPage == WizardPage.Plan)
            {
                ExecutedAction = LaunchAction.Install;
                Bootstrapper.Engine.Plan(ExecutedAction);
            }
        }

        /// <summary>
        /// The license page is the first one here.
        /// </summary>
        public void GoToPreviousPage()
        {
            if (CurrentPage > WizardPage.License)
            {
                CurrentPage--;
            }
        }

        /// <summary>
        /// While the engine plans or applies, the next package callback cancels it (and the error page
        /// follows); before that, the setup quits.
        /// </summary>
        public void Cancel()
        {
            Canceled = true;
            if (CurrentPage != WizardPage.Plan)
            {
                Bootstrapper.Engine.Quit(UserExitCode);
            }
        }

        /// <summary>
        /// The window closed: before the finish pages it cancels the setup; a plan or apply under way quits with its
        /// status once it ends, as no page is left to show it. On the finish pages it quits as their buttons do.
        /// </summary>
        public void Close()
        {
            IsClosed = true;
            if (CurrentPage < WizardPage.Finish)
            {
                Cancel();
            }
            else
            {
                Quit();
            }
        }

        /// <summary>
        /// Quits the setup with the wizard's status, once (a finish button, then the window's close).
        /// </summary>
        public void Quit()
        {
            if (!_quit)
            {
                _quit = true;
                Bootstrapper.Engine.Quit(Status);
            }
        }
    }
}
