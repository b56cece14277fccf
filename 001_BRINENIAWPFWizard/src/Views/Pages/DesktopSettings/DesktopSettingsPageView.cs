/*
 * Hosts the desktop-settings page, setting its view model as DataContext before the XAML loads so
 * bindings resolve against it.
 */
using System.Windows.Controls;

namespace BRINENIA.WPFWizard.Views.Pages.DesktopSettings
{
    public partial class DesktopSettingsPageView : UserControl
    {
        public DesktopSettingsPageView(WizardViewModel wizardViewModel)
        {
            DataContext = new DesktopSettingsPageViewModel(wizardViewModel);
            InitializeComponent();
        }
    }
}
