/*
 * Exposes the wizard's settings as typed properties whose only storage is the bootstrapper
 * engine's string-variable table, so every read re-parses text and every write replaces it.
 * Booleans are written as True or False but also read back as true from "1". Enums are parsed
 * case-insensitively and fall back to the default value on any miss. Unset variables read as null.
 * Alongside these, the class answers machine questions by probing HKLM in an explicit 32-bit or
 * 64-bit registry view and by calling the installed-software and OS helpers.
 */
using System;
using System.Collections.Generic;
using BRINENIA.Utilities.Enums;
using BRINENIA.WPFWizard.Constants;
using BRINENIA.WPFWizard.Helpers;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace BRINENIA.Domain
{
    /// <summary>
    /// The wizard's choices, kept in the Burn engine's string variables (so the bundle and the command
    /// line see them; 004 passes InstallationType, ServerDomain and ServerPortNumber), and the machine
    /// checks that PackageConfiguration's rules read.
    /// </summary>
    public class PackageCombinationConfiguration
    {
        /// <summary>
        /// The engine owns the variables and this object keeps no copy, so two instances over one
        /// engine always see the same values.
        /// </summary>
        private readonly Engine _engine;

        public PackageCombinationConfiguration(Engine engine)
        {
            _engine = engine;
        }

        public bool IsLicenseAccepted { get => GetBool(nameof(IsLicenseAccepted)); set => SetBool(nameof(IsLicenseAccepted), value); }
        /// <summary>
        /// These two properties are stored under variable names that differ from their property
        /// names. Changing either string changes which engine variable is read and written.
        /// </summary>
        public string DesktopSettingsDomain { get => Get("ServerDomain"); set => Set("ServerDomain", value); }
        public string DesktopSettingsPort { get => Get("ServerPortNumber"); set => Set("ServerPortNumber", value); }
        /// <summary>
        /// Written with the enum's ToString, so a combined value is stored as whatever text
        /// ToString produces (names or a number). Enum.TryParse accepts both forms when reading it
        /// back.
        /// </summary>
        public InstallationType InstallationType { get => GetEnum<InstallationType>(nameof(InstallationType)); set => Set(nameof(InstallationType), value.ToString()); }
        public string AppPoolCustomSslSettingsDomain { get => Get(nameof(AppPoolCustomSslSettingsDomain)); set => Set(nameof(AppPoolCustomSslSettingsDomain), value); }
        public string SubDomain { get => Get(nameof(SubDomain)); set => Set(nameof(SubDomain), value); }
        public string DomainName { get => Get(nameof(DomainName)); set => Set(nameof(DomainName), value); }
        public string ClientSSLPort { get => Get(nameof(ClientSSLPort)); set => Set(nameof(ClientSSLPort), value); }
        public string AppPoolSettingsDomain { get => Get(nameof(AppPoolSettingsDomain)); set => Set(nameof(AppPoolSettingsDomain), value); }
        public string ClientPort { get => Get(nameof(ClientPort)); set => Set(nameof(ClientPort), value); }
        public string UserEmailHelper { get => Get(nameof(UserEmailHelper)); set => Set(nameof(UserEmailHelper), value); }
        public string UserPasswordHelper { get => Get(nameof(UserPasswordHelper)); set => Set(nameof(UserPasswordHelper), value); }
        public bool IsHttpsServerConnection { get => GetBool(nameof(IsHttpsServerConnection)); set => SetBool(nameof(IsHttpsServerConnection), value); }
        public string SqlServerInstanceName { get => Get(nameof(SqlServerInstanceName)); set => Set(nameof(SqlServerInstanceName), value); }
        public string RemoteSqlServerDataSourceHelper { get => Get(nameof(RemoteSqlServerDataSourceHelper)); set => Set(nameof(RemoteSqlServerDataSourceHelper), value); }
        public string RemoteSqlServerUserNameHelper { get => Get(nameof(RemoteSqlServerUserNameHelper)); set => Set(nameof(RemoteSqlServerUserNameHelper), value); }
        public string RemoteSqlServerInstancePasswordHelper { get => Get(nameof(RemoteSqlServerInstancePasswordHelper)); set => Set(nameof(RemoteSqlServerInstancePasswordHelper), value); }

        public bool? RemoteSqlServerIsWindowsAuthEnabledHelper
        {
            // This property is tri-state: an unset or unparsable variable reads as null, not
            // false, and assigning null stores a null value. Unlike GetBool, "1" parses to null
            // here rather than to true.
            get => bool.TryParse(Get(nameof(RemoteSqlServerIsWindowsAuthEnabledHelper)), out var value) ? value : null;
            set => Set(nameof(RemoteSqlServerIsWindowsAuthEnabledHelper), value?.ToString());
        }

        public bool IsInstallLocalDBChecked { get => GetBool(nameof(IsInstallLocalDBChecked)); set => SetBool(nameof(IsInstallLocalDBChecked), value); }
        public bool IsInstallRemoteDBChecked { get => GetBool(nameof(IsInstallRemoteDBChecked)); set => SetBool(nameof(IsInstallRemoteDBChecked), value); }
        public SqlServerInstallationType SqlServerInstallationType { get => GetEnum<SqlServerInstallationType>(nameof(SqlServerInstallationType)); set => Set(nameof(SqlServerInstallationType), value.ToString()); }
        public string SqlServerConnectionStringRemoteServer { get => Get(nameof(SqlServerConnectionStringRemoteServer)); set => Set(nameof(SqlServerConnectionStringRemoteServer), value); }
        public bool IsExistSqlServer { get => GetBool(nameof(IsExistSqlServer)); set => SetBool(nameof(IsExistSqlServer), value); }
        public string LocationName { get => Get(nameof(LocationName)); set => Set(nameof(LocationName), value); }
        public IisInstallationType IisInstallationType { get => GetEnum<IisInstallationType>(nameof(IisInstallationType)); set => Set(nameof(IisInstallationType), value.ToString()); }
        public bool IsRemoteWebsiteAvailable { get => GetBool(nameof(IsRemoteWebsiteAvailable)); set => SetBool(nameof(IsRemoteWebsiteAvailable), value); }
        public bool IsInstallVLCChecked { get => GetBool(nameof(IsInstallVLCChecked)); set => SetBool(nameof(IsInstallVLCChecked), value); }
        public bool IsInstallPowerPointViewerChecked { get => GetBool(nameof(IsInstallPowerPointViewerChecked)); set => SetBool(nameof(IsInstallPowerPointViewerChecked), value); }
        public bool IsInstallOSBaseChecked { get => GetBool(nameof(IsInstallOSBaseChecked)); set => SetBool(nameof(IsInstallOSBaseChecked), value); }
        public bool IsInstallSpacedeskChecked { get => GetBool(nameof(IsInstallSpacedeskChecked)); set => SetBool(nameof(IsInstallSpacedeskChecked), value); }

        /// <summary>
        /// The server choice is the Server flag of InstallationType; a server installation keeps the client.
        /// </summary>
        public bool IsServerInstallation
        {
            get => InstallationType.HasFlag(InstallationType.Server);
            // The whole value is replaced. Assigning true stores exactly Server | Client,
            // assigning false stores Client alone, and any other flag that was present is lost
            // either way.
            set => InstallationType = value ? InstallationType.Server | InstallationType.Client : InstallationType.Client;
        }

        /// <summary>
        /// Kept as the list object itself: the configuration page removes from it while it probes.
        /// </summary>
        public List<string> SqlInstanceNames { get; set; }

        /// <summary>
        /// Unlike the engine-backed properties, these lists live only in this object and are never
        /// written to engine variables.
        /// </summary>
        public List<string> IPv4Addresses { get; set; }

        public bool IsVLCInstalled() => InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.VlcDisplayName);

        public bool IsVLCVersionObsolete(string requiredVersion)
        {
            var installed = InstallationSoftwareHelper.GetApplicationVersion(PackageConstants.VlcDisplayName);
            // A missing or unparsable installed version counts as obsolete. For example, "2.2.8"
            // against "3.0.0" gives true, while "3.0.0" against "3.0.0" gives false. If
            // requiredVersion itself doesn't parse, Version.Parse throws.
            return !Version.TryParse(installed, out var version) || version < Version.Parse(requiredVersion);
        }

        public bool IsPowerPointViewerInstalled() => InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.PowerPointViewerDisplayName);

        /// <summary>
        /// Any subkey under LocalDB's Installed Versions key, read in the 64-bit view, counts as an
        /// installed LocalDB. The subkey names are not inspected.
        /// </summary>
        public bool CheckSqlServerLocalDBInstanceExists() =>
            HasSubKeys(RegistryView.Registry64, @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions");

        /// <summary>
        /// The two checks read separate registry views, so an instance registered only in the
        /// 32-bit view is found only by the 32-bit check.
        /// </summary>
        public bool CheckSqlServer32BitInstanceExists() => SqlInstanceExists(RegistryView.Registry32);

        public bool CheckSqlServer64BitInstanceExists() => SqlInstanceExists(RegistryView.Registry64);

        /// <summary>
        /// Read in the 32-bit view. The presence of any subkey counts as installed.
        /// </summary>
        public bool IsIISExpressInstalled() => HasSubKeys(RegistryView.Registry32, @"SOFTWARE\Microsoft\IISExpress");

        /// <summary>
        /// The older OS base driver is for Windows Server and for Windows 10 up to 1809 (build 17763).
        /// </summary>
        public bool IsOSBaseServerOrUpTo1809InstallAllowed() => OSHelper.IsWindowsServer() || OSHelper.GetWindowsBuild() <= 17763;

        private bool SqlInstanceExists(RegistryView view)
        {
            // OpenSubKey gives null when the key is absent, and the null-conditional on the next
            // line turns that into false.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(SqlHelper.InstanceNamesKey))
            {
                // The instance is matched as a value name under the instance-names key. When no
                // SqlServerInstanceName variable exists, Get returns null and SQLEXPRESS is looked
                // up instead.
                return key?.GetValue(SqlServerInstanceName ?? "SQLEXPRESS") != null;
            }
        }

        private static bool HasSubKeys(RegistryView view, string path)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(path))
            {
                // A key that exists but has no subkeys also counts as absent.
                return key != null && key.SubKeyCount > 0;
            }
        }

        /// <summary>
        /// Contains is checked first, so an unset variable reads as null instead of reaching the
        /// indexer.
        /// </summary>
        private string Get(string name) => _engine.StringVariables.Contains(name) ? _engine.StringVariables[name] : null;

        /// <summary>
        /// Every setter funnels through here, and values reach the engine immediately with no
        /// batching.
        /// </summary>
        private void Set(string name, string value) => _engine.StringVariables[name] = value;

        private bool GetBool(string name)
        {
            var value = Get(name);
            // && binds tighter than ||, so the parsed value only counts when TryParse succeeds.
            // For example, "1", "True" and "true" give true, while "0", "False", null and any
            // other text give false.
            return value == "1" || bool.TryParse(value, out var result) && result;
        }

        /// <summary>
        /// Stores "True" or "False", which GetBool reads back through bool.TryParse.
        /// </summary>
        private void SetBool(string name, bool value) => Set(name, value.ToString());

        /// <summary>
        /// The parse is case-insensitive. A null, unknown or absent value yields default(T) without
        /// raising an error.
        /// </summary>
        private T GetEnum<T>(string name) where T : struct => Enum.TryParse(Get(name), true, out T value) ? value : default;
    }
}
