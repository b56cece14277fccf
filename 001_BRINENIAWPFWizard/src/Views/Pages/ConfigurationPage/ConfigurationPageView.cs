/*
 * Sets up the configuration page. The constructor builds the XAML tree, assigns a
 * ConfigurationPageViewModel over the shared WizardViewModel as DataContext, then disables
 * optional-install checkboxes for software the machine already has. The checkbox step reads the
 * package configuration through that DataContext, so it depends on the assignment that comes
 * before it. The login button hands off to the view model's remote SQL dialog flow.
 */
using Zenlelin.Common.Domain.Constants;
using BRINENIA.WPFWizard.Constants;
using BRINENIA.WPFWizard.Helpers;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows;
using System.Windows.Controls;

namespace BRINENIA.WPFWizard.Views.Pages.ConfigurationPage
{
    /// <summary>
    /// Configuration page view
    /// </summary>
    public partial class ConfigurationPageView : UserControl
    {
        private bool _isExpanded;

        #region EventsHandlers

        public ConfigurationPageView(WizardViewModel wizardViewModel)
        {
            InitializeComponent();

            DataContext = new ConfigurationPageViewModel(wizardViewModel);

            // Must follow the DataContext assignment, because this method reaches the package
            // configuration by casting DataContext to the view model.
            InitializeClientAdvancedSettings();
        }

        private void SwitchSqlInstall_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as ConfigurationPageViewModel).CheckRemoteSqlConnect();
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
        }

        private void InitializeClientAdvancedSettings()
        {
            var config = ((ConfigurationPageViewModel)DataContext).WizardViewModel.PackageCombinationConfiguration;

            // Each detection disables its checkbox and clears it, so a package that is already
            // present cannot be selected, and relabels the box to show why.
            if (config.IsVLCInstalled())
            {
                ClientAdvancedSettingsCheckBox.IsEnabled = false;
                ClientAdvancedSettingsCheckBox.IsChecked = false;
                ClientAdvancedSettingsCheckBox.Content = "Install VLC Media Player (already installed)";
            }

            if (config.IsPowerPointViewerInstalled())
            {
                InstallPowerPointViewerCheckBox.IsEnabled = false;
                InstallPowerPointViewerCheckBox.IsChecked = false;
                InstallPowerPointViewerCheckBox.Content = "Install PowerPoint Viewer (already installed)";
            }

            // Either driver being found disables and clears both RenmeMex checkboxes, but only the
            // matching box gets the "already installed" label. For example, if only the first
            // registry entry is found, the ZERO box is disabled but keeps its original text.
            if (InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.SpacedeskDriverRegistryName))
            {
                InstallRenmeMexSpacewallCheckBox.IsEnabled = false;
                InstallRenmeMexSpacewallCheckBox.IsChecked = false;

                InstallRenmeMexZeroCheckBox.IsEnabled = false;
                InstallRenmeMexZeroCheckBox.IsChecked = false;

                InstallRenmeMexSpacewallCheckBox.Content = "Install additional drivers for RenmeMex Spacewall (already installed)";
            }

            if (InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.OSBaseDriverRegistryName))
            {
                InstallRenmeMexZeroCheckBox.IsEnabled = false;
                InstallRenmeMexZeroCheckBox.IsChecked = false;

                InstallRenmeMexSpacewallCheckBox.IsEnabled = false;
                InstallRenmeMexSpacewallCheckBox.IsChecked = false;

                InstallRenmeMexZeroCheckBox.Content = "Install additional drivers for RenmeMex ZERO (already installed)";
            }
        }
        #endregion
    }
}
