/*
 * Hosts the page shown when the installation ends in error, binding it to a
 * FinishErrorPageViewModel built from the shared wizard view model.
 */
using System.Windows.Controls;

namespace BRINENIA.WPFWizard.Views.Pages.FinishErrorPage
{
    /// <summary>
    /// The finish error page
    /// </summary>
    public partial class FinishErrorPageView : UserControl
    {
        #region EventHandlers

        public FinishErrorPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new FinishErrorPageViewModel(wizardViewModel);
            InitializeComponent();
        }

        #endregion
    }
}
