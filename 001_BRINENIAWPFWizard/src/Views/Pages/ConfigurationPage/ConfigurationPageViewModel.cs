/*
 * Backs the configuration page. On construction it decides server mode from the installation-type
 * flags, reads local IPv4 addresses and starts a background scan for local SQL Server instances.
 * Switching to server mode probes each found instance on a thread-pool task, drops names that
 * refuse a connection from the shared instance list, and picks a default instance. The remote path
 * shows a modal, builds a connection string from its fields, test-opens it and on success records
 * remote-server settings. Most properties write through to
 * WizardViewModel.PackageCombinationConfiguration, the state the rest of the wizard reads.
 */
using BRINENIA.Utilities.Enums;
using BRINENIA.WPFWizard.Helpers;
using BRINENIA.WPFWizard.Views.Modals.SqlRemoteConnect;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace BRINENIA.WPFWizard.Views.Pages.ConfigurationPage
{
    public sealed class ConfigurationPageViewModel : PageViewModel
    {
        #region EventsHandlers

        private bool _isServer;
        private bool _isSqlInstance;
        private bool _serverPageLoaded;
        private List<string> _sqlInstanceNames;
        private List<string> _iPv4Addresses;
        /// <summary>
        /// Starts true and is cleared only in FilterActiveSqlInstances, once the probed list has
        /// emptied.
        /// </summary>
        private bool _isAnySQLInstanceAvailable = true;
        private string _isAdvancedSettings = "False";

        public ConfigurationPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            // This is a bitwise test of the Server flag, so a combined Client|Server type also
            // counts as server.
            _isServer = (wizardViewModel.PackageCombinationConfiguration.InstallationType & InstallationType.Server) != 0;
            CanGoToPreviousPage = true;
            CanGoToNextPage = true;

            // LoadSqlInstanceNames is async void and is not awaited, so the constructor returns
            // before the scan ends, and SqlInstanceNames stays null until then.
            LoadIPv4Addresses();
            LoadSqlInstanceNames();
        }

        public bool ServerPageLoaded
        {
            get
            {
                return _serverPageLoaded;
            }
            set
            {
                _serverPageLoaded = value;
            }
        }
        /// <summary>
        /// Probes the given names, then sets the configuration's SqlServerInstanceName. It prefers
        /// SQLEXPRESS, then MSSQLSERVER, then the first reachable name. For example, reachable
        /// [DEV, MSSQLSERVER] picks MSSQLSERVER, and an empty reachable list stores null via
        /// FirstOrDefault.
        /// </summary>
        public async Task SetDefaultSqlInstanceIfExist(List<String> instances)
        {
            // IsLoading stays true for the whole probe, which can take up to 15 seconds per
            // instance.
            IsLoading = true;

            if (instances is not null && instances.Count >= 0)
            {
                var activeInstances = FilterActiveSqlInstances(instances);

                if (activeInstances is not null && activeInstances.Count >= 0)
                {
                    WizardViewModel.PackageCombinationConfiguration.SqlServerInstanceName = activeInstances.Contains("SQLEXPRESS")
                        ? "SQLEXPRESS"
                        : activeInstances.Contains("MSSQLSERVER") ? "MSSQLSERVER" : activeInstances.FirstOrDefault();
                }
            }

            IsLoading = false;
        }

        private List<string> FilterActiveSqlInstances(List<string> instances)
        {
            List<string> filteredInstances = new List<string>();

            for (int i = 0; i < instances.Count; i++)
            {
                // MSSQLSERVER names the default instance, which is addressed by machine name
                // alone; a named instance uses MACHINE\name. Both forms use Windows
                // authentication.
                string connectionString = instances[i] == "MSSQLSERVER"
                        ? $"Data Source={Environment.MachineName}; Integrated Security=True;Connect Timeout=15;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False;"
                        : $"Data Source={Environment.MachineName}\\{instances[i]};Integrated Security=True;Connect Timeout=15;Encrypt=False;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False;";

                // SetPageViewModelConfig acts only when the configuration's instance list is
                // empty.
                if (IsServerConnected(connectionString))
                {
                    filteredInstances.Add(instances[i]);
                    SetPageViewModelConfig();
                }
                else
                {
                    // The removal targets the configuration's list, not the argument. When both
                    // are the same object, as LoadSqlInstanceNames arranges, the list shrinks and
                    // i-- keeps the loop on the next name. For example, with [A, B] and A
                    // unreachable, A is removed, i goes to -1 and then 0, and B is tested next.
                    WizardViewModel.PackageCombinationConfiguration.SqlInstanceNames.Remove(instances[i]);
                    i--;
                    // Once every name has been removed, this flags that no instance is available
                    // and lets SetPageViewModelConfig turn server mode off.
                    if (instances.Count == 0)
                    {
                        IsAnySQLInstanceAvailable = false;
                        SetPageViewModelConfig();
                    }
                }
            }

            return filteredInstances;
        }

        /// <summary>
        /// Returns Failed if opening or either query throws. Returns Success if the current login
        /// holds sysadmin, dbcreator, diskadmin or serveradmin, and NoPermission if it connects
        /// without any of those roles.
        /// </summary>
        public async Task<SqlUserConnectionStatus> CheckSqlConnection(string connectionString)
        {
            // Dropping the catalog clause makes the test connect to the login's default database,
            // so the check does not depend on the BRINENIA database existing.
            using (SqlConnection cnn = new SqlConnection(connectionString.Replace("Initial Catalog=BRINENIA;;", "")))
            {
                SqlUserConnectionStatus check = SqlUserConnectionStatus.NoPermission;
                // A fixed one-second pause comes before the open and the queries, which are
                // synchronous.
                await Task.Delay(1000);
                try
                {
                    cnn.Open();

                    var cmd = new SqlCommand();

                    cmd.Connection = cnn;

                    cmd.CommandText = "SELECT SUSER_NAME()";

                    // SUSER_NAME() returns the login name as the server sees it, which the next
                    // query matches against server role membership.
                    var sqluser = cmd.ExecuteScalar();

                    cmd.CommandText = @"SELECT pr.name as Login, r.name as Role FROM sys.server_principals pr 
                                        inner join sys.server_role_members rm
                                        ON pr.principal_id=rm.member_principal_id
                                        INNER JOIN sys.server_principals r ON r.principal_id=rm.role_principal_id
                                        WHERE pr.name=@loginName";
                    cmd.Parameters.AddWithValue("@loginName", sqluser);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var role = reader["Role"].ToString();
                            if (role == "sysadmin" || role == "dbcreator" || role == "diskadmin" || role == "serveradmin")
                            {
                                check = SqlUserConnectionStatus.Success;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    return SqlUserConnectionStatus.Failed;
                }
                return check;
            }
        }

        /// <summary>
        /// Opens the remote-SQL modal pre-filled from the configuration's helper fields and writes
        /// the edited fields back even if the dialog was cancelled. It test-opens a connection only
        /// when DialogResult is true. On failure it shows the error and calls itself again, so the
        /// dialog keeps reappearing until a connection opens or the user closes it without
        /// confirming.
        /// </summary>
        public async void CheckRemoteSqlConnect()
        {
            SqlRemoteConnectModal sqlRemoteConnectModal = new SqlRemoteConnectModal(WizardViewModel);

            sqlRemoteConnectModal.dataSource.Text = WizardViewModel.PackageCombinationConfiguration
                .RemoteSqlServerDataSourceHelper;
            sqlRemoteConnectModal.userName.Text = WizardViewModel.PackageCombinationConfiguration
                .RemoteSqlServerUserNameHelper;
            sqlRemoteConnectModal.isWindowsAuth.IsChecked = WizardViewModel.PackageCombinationConfiguration
                .RemoteSqlServerIsWindowsAuthEnabledHelper;

            sqlRemoteConnectModal.ShowDialog();

            WizardViewModel.PackageCombinationConfiguration.RemoteSqlServerDataSourceHelper =
                sqlRemoteConnectModal.dataSource.Text;
            WizardViewModel.PackageCombinationConfiguration.RemoteSqlServerUserNameHelper =
                sqlRemoteConnectModal.userName.Text;
            WizardViewModel.PackageCombinationConfiguration.RemoteSqlServerIsWindowsAuthEnabledHelper =
                sqlRemoteConnectModal.isWindowsAuth.IsChecked;

            string connectionString;
            SqlConnection cnn;
            // Lowercasing both sides makes the LocalDB match case-insensitive. That branch adds
            // the AttachDBFilenameLocalDbParameter fragment to the stored string, but strips it
            // along with the catalog for the test connection.
            if (sqlRemoteConnectModal.dataSource.Text.ToLower() ==
                Constants.DatabaseConstants.LocalDbServerName.ToLower())

            {
                // The password comes from RemoteSqlServerInstancePasswordHelper, not from a modal
                // control. Integrated Security is the checkbox's bool? value rendered as True,
                // False or empty.
                connectionString =
                    $"Data Source={sqlRemoteConnectModal.dataSource.Text};;Initial Catalog=BRINENIA;;{Constants.DatabaseConstants.AttachDBFilenameLocalDbParameter};;User ID={sqlRemoteConnectModal.userName.Text};;Password={WizardViewModel.PackageCombinationConfiguration.RemoteSqlServerInstancePasswordHelper};;Integrated Security={sqlRemoteConnectModal.isWindowsAuth.IsChecked};;Connect Timeout=15;;Encrypt=False;;TrustServerCertificate=False;;ApplicationIntent=ReadWrite;;MultiSubnetFailover=False; ";
                cnn = new SqlConnection(connectionString.Replace(
                    "Initial Catalog=BRINENIA;;" + Constants.DatabaseConstants.AttachDBFilenameLocalDbParameter + ";;",
                    ""));
            }
            else
            {
                connectionString =
                    $"Data Source={sqlRemoteConnectModal.dataSource.Text};;Initial Catalog=BRINENIA;;User ID={sqlRemoteConnectModal.userName.Text};;Password={WizardViewModel.PackageCombinationConfiguration.RemoteSqlServerInstancePasswordHelper};;Integrated Security={sqlRemoteConnectModal.isWindowsAuth.IsChecked};;Connect Timeout=15;;Encrypt=False;;TrustServerCertificate=False;;ApplicationIntent=ReadWrite;;MultiSubnetFailover=False; ";
                cnn = new SqlConnection(connectionString.Replace("Initial Catalog=BRINENIA;;", ""));
            }

            try
            {
                if (sqlRemoteConnectModal.DialogResult == true)
                {
                    IsLoading = true;
                    // IsLoading covers only the open; if the open throws, the catch clears it.
                    await cnn.OpenAsync();
                    IsLoading = false;
                    cnn.Close();
                    // A successful test switches the configuration from the local to the remote
                    // database. It stores the full string with the catalog, not the stripped one
                    // used for testing.
                    WizardViewModel.PackageCombinationConfiguration.IsInstallLocalDBChecked = false;
                    WizardViewModel.PackageCombinationConfiguration.IsInstallRemoteDBChecked = true;
                    WizardViewModel.PackageCombinationConfiguration.SqlServerInstallationType = SqlServerInstallationType.RemoteServer;
                    WizardViewModel.PackageCombinationConfiguration.SqlServerConnectionStringRemoteServer =
                        connectionString;
                }
            }
            catch (Exception e)
            {
                IsLoading = false;
                MessageBox.Show(e.Message);
                CheckRemoteSqlConnect();
            }
        }

        public bool IsAnySQLInstanceAvailable
        {
            get
            {
                return _isAnySQLInstanceAvailable;
            }
            set
            {
                _isAnySQLInstanceAvailable = value;

                OnPropertyChanged(nameof(IsAnySQLInstanceAvailable));
            }
        }

        /// <summary>
        /// The assigned value is ignored: every set recomputes the string from IsServer. For
        /// example, setting "False" while in server mode stores "True".
        /// </summary>
        public string IsAdvancedSettings
        {
            get
            {
                return _isAdvancedSettings;
            }
            set
            {
                if (IsServer)
                {
                    _isAdvancedSettings = "True";
                }
                else
                {
                    _isAdvancedSettings = "False";
                }

                OnPropertyChanged(nameof(IsAdvancedSettings));
            }
        }

        /// <summary>
        /// Reading this sets ServerPageLoaded as a side effect. It returns false only when the
        /// configuration's SqlInstanceNames is null, because the right operand is then always true;
        /// an empty list still returns _isServer.
        /// </summary>
        public bool IsServer
        {
            get
            {
                ServerPageLoaded = true;

                if (WizardViewModel.PackageCombinationConfiguration.SqlInstanceNames is null &&
                    !(WizardViewModel.PackageCombinationConfiguration.SqlInstanceNames?.Any() ?? false))
                {
                    return false;
                }

                return _isServer;
            }
            set
            {
                _isServer = value;

                if (value)
                {
                    // Setting true starts the instance probe on a thread-pool task without
                    // awaiting it, so the change notification is raised before a default instance
                    // is chosen. Setting false does no probing.
                    Task.Run(async () =>
                    {
                        await SetDefaultSqlInstanceIfExist(SqlInstanceNames);
                    });
                }

                WizardViewModel.PackageCombinationConfiguration.IsServerInstallation = value;
                OnPropertyChanged(nameof(IsServer));
            }
        }

        public List<string> IPv4Addresses
        {
            get
            {
                return _iPv4Addresses;
            }
            set
            {
                _iPv4Addresses = value;
                // Mirrors the list into the configuration so both hold the same addresses.
                WizardViewModel.PackageCombinationConfiguration.IPv4Addresses = value;
                OnPropertyChanged("IPv4Addresses");
            }
        }
        public List<string> SqlInstanceNames
        {
            get
            {
                return _sqlInstanceNames;
            }
            set
            {
                _sqlInstanceNames = value;
                OnPropertyChanged(nameof(SqlInstanceNames));
            }
        }

        public bool IsSqlInstance
        {
            get
            {
                return _isSqlInstance;
            }
            // With an empty SqlInstanceNames the set does nothing. Otherwise it also records
            // IsExistSqlServer = true, even when the value is false, which is what
            // LoadSqlInstanceNames passes.
            set
            {
                if (SqlInstanceNames.Count != 0)
                {
                    WizardViewModel.PackageCombinationConfiguration.IsExistSqlServer = true;
                    _isSqlInstance = value;
                }
            }
        }

        public string LocationName
        {
            get
            {
                return WizardViewModel.PackageCombinationConfiguration.LocationName;
            }
            set
            {
                WizardViewModel.PackageCombinationConfiguration.LocationName = value;
                OnPropertyChanged(nameof(LocationName));
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs the same role query as CheckSqlConnection, but synchronously and without the
        /// catalog stripping or the delay. Returns true on the first row naming one of the four
        /// roles, and false when none match or anything throws.
        /// </summary>
        public bool IsServerConnectedWithAdminRights(string connectionString)
        {
            using (SqlConnection cnn = new SqlConnection(connectionString))
            {
                try
                {
                    cnn.Open();

                    var cmd = new SqlCommand();

                    cmd.Connection = cnn;

                    cmd.CommandText = "SELECT SUSER_NAME()";

                    var sqluser = cmd.ExecuteScalar();

                    cmd.CommandText = @"SELECT pr.name as Login, r.name as Role FROM sys.server_principals pr 
                                        inner join sys.server_role_members rm
                                        ON pr.principal_id=rm.member_principal_id
                                        INNER JOIN sys.server_principals r ON r.principal_id=rm.role_principal_id
                                        WHERE pr.name=@loginName";
                    cmd.Parameters.AddWithValue("@loginName", sqluser);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var role = reader["Role"].ToString();
                            if (role == "sysadmin" || role == "dbcreator" || role == "diskadmin" || role == "serveradmin")
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Only SqlException is caught, so other failures, such as an ArgumentException from a
        /// malformed connection string, propagate to the caller.
        /// </summary>
        public bool IsServerConnected(string connectionString)
        {
            using (SqlConnection cnn = new SqlConnection(connectionString))
            {
                try
                {
                    cnn.Open();
                    return true;
                }
                catch (SqlException e)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Contains no await, so it runs synchronously despite the async void signature.
        /// </summary>
        public async void LoadIPv4Addresses()
        {
            IPv4Addresses = TcpConfigHelper.GetLocalIPv4Addresses();
        }
        #endregion

        /// <summary>
        /// Runs SqlHelper.LocateSqlInstances on the thread pool while IsLoading is set. It then
        /// assigns the same list object to both the view model and the configuration, so removals
        /// in FilterActiveSqlInstances shrink both. Exceptions are written to the console and
        /// rethrown.
        /// </summary>
        public async void LoadSqlInstanceNames()
        {
            IsLoading = true;
            List<string> result = new List<string>();
            try
            {
                await Task.Run(() =>
                {
                    result = SqlHelper.LocateSqlInstances(WizardViewModel);
                });
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
                

            SqlInstanceNames = result;
            WizardViewModel.PackageCombinationConfiguration.SqlInstanceNames = result;
            IsLoading = false;
            // Assigning false still runs the setter, which sets IsExistSqlServer when at least one
            // instance was found.
            IsSqlInstance = false;
        }
        /// <summary>
        /// Turns server mode off once the configuration's instance list is empty; it never turns it
        /// on.
        /// </summary>
        private void SetPageViewModelConfig()
        {
            if (!WizardViewModel.PackageCombinationConfiguration.SqlInstanceNames.Any())
            {
                IsServer = false;
            }
        }
    }
}
