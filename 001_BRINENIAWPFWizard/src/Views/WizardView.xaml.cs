/*
 * Shows one wizard page at a time. ShowPage runs on construction and on every CurrentPage change
 * reported by the shared WizardViewModel. It builds a fresh object for the current page, either a
 * page view model or a view that creates its own DataContext, and puts it in PageHost. It then
 * makes that same view model the DataContext of the buttons panel, so Back, Next and Cancel act on
 * the page being shown. Pages are never reused: going back builds a new one.
 */
using System.Windows;
using BRINENIA.WPFWizard.Views.Pages.ConfigurationPage;
using BRINENIA.WPFWizard.Views.Pages.DesktopSettings;
using BRINENIA.WPFWizard.Views.Pages.FinishErrorPage;
using BRINENIA.WPFWizard.Views.Pages.FinishPage;
using BRINENIA.WPFWizard.Views.Pages.LicensePage;
using BRINENIA.WPFWizard.Views.Pages.PlanPage;

namespace BRINENIA.WPFWizard.Views
{
    /// <summary>
    /// The wizard window: shows the current page and the Back, Next and Cancel buttons of its view model.
    /// </summary>
    public partial class WizardView : Window
    {
        private readonly WizardViewModel _wizardViewModel;

        public WizardView(WizardViewModel wizardViewModel)
        {
            _wizardViewModel = wizardViewModel;
            InitializeComponent();
            ShowPage();
            // The engine reports from its own thread; pages are built on the window's.
            wizardViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(WizardViewModel.CurrentPage))
                {
                    // Invoke is synchronous, so the reporting thread waits until the new page is
                    // in place.
                    Dispatcher.Invoke(ShowPage);
                }
            };
        }

        private void ShowPage()
        {
            // License and Plan have no view class here. Their view model itself becomes the host's
            // content, and WPF chooses how to present it.
            FrameworkElement view = null;
            object viewModel;
            switch (_wizardViewModel.CurrentPage)
            {
                case WizardPage.License:
                    viewModel = new LicensePageViewModel(_wizardViewModel);
                    break;
                case WizardPage.Configuration:
                    view = new ConfigurationPageView(_wizardViewModel);
                    viewModel = view.DataContext;
                    break;
                case WizardPage.DesktopSettings:
                    view = new DesktopSettingsPageView(_wizardViewModel);
                    viewModel = view.DataContext;
                    break;
                case WizardPage.Plan:
                    viewModel = new PlanPageViewModel(_wizardViewModel);
                    break;
                case WizardPage.Finish:
                    view = new FinishPageView(_wizardViewModel);
                    viewModel = view.DataContext;
                    break;
                default:
                    // Any page value not listed above, not only an error state, shows the error
                    // view.
                    view = new FinishErrorPageView(_wizardViewModel);
                    viewModel = view.DataContext;
                    break;
            }

            PageHost.Content = view ?? viewModel;
            ButtonsPanel.DataContext = viewModel;
        }
    }
}
