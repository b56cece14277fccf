using System.Windows;

namespace BRINENIA.WPFWizard.Views.Modals.SqlRemoteConnect
{
    /// <summary>
    /// Asks for a remote SQL Server login; the configuration page fills and reads the fields, and the
    /// password goes to the configuration on OK.
    /// </summary>
    public partial class SqlRemoteConnectModal : Window
    {
        private readonly WizardViewModel _wizardViewModel;

        public SqlRemoteConnectModal(WizardViewModel wizardViewModel)
        {
            _wizardViewModel = wizardViewModel;
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            _wizardViewModel.PackageCombinationConfiguration.RemoteSqlServerInstancePasswordHelper = password.Password;
            DialogResult = true;
        }
    }
}
