using System.Windows.Input;
using BRINENIA.WPFWizard.Commands;

namespace BRINENIA.WPFWizard.Views
{
    /// <summary>
    /// Base of the page view models: the wizard buttons' state, texts and commands. By default Next and
    /// Back move through the wizard's pages.
    /// </summary>
    public class PageViewModel : BootstrapperAwareViewModel
    {
        private bool _canGoToNextPage;
        private bool _isLoading;

        public PageViewModel(WizardViewModel wizardViewModel) : base(wizardViewModel.Bootstrapper)
        {
            WizardViewModel = wizardViewModel;
            NextPageCommand = new ExecuteCommands(_ => wizardViewModel.GoToNextPage(), _ => CanGoToNextPage);
            PreviousPageCommand = new ExecuteCommands(_ => wizardViewModel.GoToPreviousPage(), _ => CanGoToPreviousPage);
            CancelCommand = new ExecuteCommands(_ => wizardViewModel.Cancel(), _ => CanCancel);
        }

        public WizardViewModel WizardViewModel { get; }

        public bool CanCancel { get; set; }

        public bool CanGoToPreviousPage { get; set; }

        public bool CanGoToNextPage
        {
            get => _canGoToNextPage;
            set
            {
                _canGoToNextPage = value;
                OnPropertyChanged(nameof(CanGoToNextPage));
            }
        }

        public string NextButtonText { get; set; } = Localisation.Wizard_NextButtonText;

        public string BackButtonText { get; set; } = Localisation.Wizard_BackButtonText;

        /// <summary>
        /// True while the page waits for work in the background.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public virtual ICommand NextPageCommand { get; }

        public virtual ICommand PreviousPageCommand { get; }

        public virtual ICommand ExportLogsCommand { get; }

        public ICommand CancelCommand { get; }
    }
}
