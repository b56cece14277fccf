/*
 * Lists the package IDs the setup wizard works with and builds PackageList, which pairs package
 * IDs with InstallationType.None and a condition over a PackageCombinationConfiguration. Each
 * condition is a lambda, so it reads the user's choices (checkboxes, SQL Server and IIS
 * installation types) each time it is evaluated, not when the list is built. The same holds for
 * the machine probes it calls, such as installed-application lookups, instance checks and OS
 * checks. Several components have a normal entry and a Reserved entry whose conditions differ only
 * in IsRemoteWebsiteAvailable versus its negation, so for one configuration at most one of the two
 * is true.
 */
using System.Collections.Generic;
using BRINENIA.Domain;
using BRINENIA.Utilities.Enums;
using BRINENIA.WPFWizard.Constants;
using BRINENIA.WPFWizard.Helpers;

namespace BRINENIA.WPFWizard
{
    public static class PackageConfiguration
    {
        #region Configuration Keys

        public const string EnableIISFeatures = "EnableIISFeatures";

        #endregion


        #region Package IDs Constants
        /// <summary>
        /// The Sql2014Express x86 entry is true when the SQL Server installation type is neither
        /// None nor External and LocalDB is not checked. Unlike the Sql2022Express x64 entry, it
        /// does not exclude SQLExpress14Install or SQLExpress12Install. With LocalDB unchecked and
        /// type SQLExpress14Install, this entry is true while the 2022 x64 one is false; with any
        /// other qualifying type both are true.
        /// </summary>
        public const string Sql2014ExpressPackage86Id = "Sql2014Express_x86";
        /// <summary>
        /// The upgrade entry is true only for type SQLExpress14Install when
        /// CheckSqlServer32BitInstanceExists returns true. The patch entry below is true only for
        /// SQLExpress12Install with the same 32-bit check. The type test comes first, so for every
        /// other type the instance probe is never called.
        /// </summary>
        public const string Sql2014ExpressUpgradePackage86Id = "Sql2014ExpressUpgrade_x86";
        public const string Sql2014ExpressPatchPackage86Id = "Sql2014ExpressPatch_x86";

        /// <summary>
        /// The Sql2022Express x64 entry has the 2014 x86 entry's conditions plus a type other than
        /// SQLExpress14Install and SQLExpress12Install. Its upgrade and patch entries mirror the
        /// x86 ones but use CheckSqlServer64BitInstanceExists.
        /// </summary>
        public const string Sql2022ExpressPackage64Id = "Sql2022Express_x64";
        public const string Sql2022ExpressUpgradePackage64Id = "Sql2022ExpressUpgrade_x64";
        public const string Sql2022ExpressPatchPackage64Id = "Sql2022ExpressPatch_x64";

        /// <summary>
        /// The NetFx462 and NetFx35 entries share one condition: the OS is not Windows Server, and
        /// either IIS Express is not installed or the IIS installation type is Install. With IIS
        /// Express already installed and any other IIS type, both are false.
        /// </summary>
        public const string Netfx462RedistPackageId = "NetFx462Redist";
        public const string Netfx35RedistPackageId = "BANetFx35Redist";
        public const string Netfx472RedistPackageId = "NetFx472Redist";
        /// <summary>
        /// Each VC++ entry is true when the application lookup finds no 2015-2022 redistributable
        /// of its own architecture and IsRemoteWebsiteAvailable is true. These entries have no
        /// Reserved counterpart, so without the remote website neither condition holds.
        /// </summary>
        public const string VCRedistPackage64Id = "VCRedistX64";
        public const string VCRedistPackage86Id = "VCRedistX86";

        /// <summary>
        /// Both LocalDB entries need a type other than None and External, LocalDB checked, and no
        /// existing LocalDB instance, so they are true together. The x86 entry calls
        /// CheckSqlServerLocalDBInstanceExists before reading IsInstallLocalDBChecked, so it probes
        /// even when LocalDB is unchecked. The x64 entry tests the checkbox first and
        /// short-circuits. The Express install entries require LocalDB unchecked, so they are never
        /// true at the same time as the LocalDB entries.
        /// </summary>
        public const string SQLServerLocalDBPackage64Id = "SQLServerLocalDB_64";
        public const string SQLServerLocalDBPackage86Id = "SQLServerLocalDB_86";

        public const string BrineniaInstallerMsi = "BRINENIA.Installer";

        public const string ServerToolsFeature = "ServerToolsFeature";
        public const string ClientFeatures = "ClientFeatures";

        public const string IISExpressPackage64Id = "IISExpress64";
        public const string IISExpressPackage86Id = "IISExpress86";

        public const string NodeJsPackage64Id = "NodeJs64";
        public const string NodeJsPackage86Id = "NodeJs86";

        public const string UrlRewritePackage64Id = "UrlRewrite64";
        public const string UrlRewritePackage86Id = "UrlRewrite86";

        /// <summary>
        /// The VLC condition reads !IsVLCInstalled() || IsVLCInstalled() &amp;&amp;
        /// IsVLCVersionObsolete(...). Since &amp;&amp; binds tighter, it is true when VLC is
        /// absent, or installed and reported obsolete against PackageConstants.VlcRequiredVersion,
        /// and IsVLCInstalled may run twice. The uninstall entry needs VLC installed and obsolete.
        /// So with the checkbox set and an obsolete VLC, the uninstall entry and one install entry
        /// are both true; with VLC absent, only an install entry is.
        /// </summary>
        public const string VLCInstallerIdx86Id = "VLCInstaller_x86";
        /// <summary>
        /// The Reserved entries for VLC, PowerPoint Viewer, Spacedesk and both OSBase variants
        /// repeat the matching normal entry's condition with !IsRemoteWebsiteAvailable in its
        /// place. When the rest of the condition holds, exactly one of each pair is true. The
        /// PowerPoint Viewer x86 and x64 entries share one condition, so they are true together.
        /// </summary>
        public const string VLCInstallerIdx86ReservedId = "VLCInstaller_x86_Reserved";

        /// <summary>
        /// The Spacedesk entries do not test the architecture. Each needs only the checkbox, no
        /// installed application matching PackageConstants.SpacedeskDriverRegistryName, and the
        /// remote-website flag, so the x64 and x86 entries are true together.
        /// </summary>
        public const string SpacedeskX64Id = "Spacedesk64";
        public const string SpacedeskX64ReservedId = "Spacedesk64Reserved";
        public const string SpacedeskX86Id = "Spacedesk86";
        public const string SpacedeskX86ReservedId = "Spacedesk86Reserved";

        public const string NetUsbUtilityId = "NetUsbUtility";
        /// <summary>
        /// The OSBase entries split on IsOSBaseServerOrUpTo1809InstallAllowed: true selects the
        /// UpTo1809 pair, false the Onward1903 pair. All four also need IsInstallOSBaseChecked and
        /// no installed application matching PackageConstants.OSBaseDriverRegistryName. So with the
        /// checkbox set and the driver absent, exactly one of the four is true.
        /// </summary>
        public const string OSBaseUpTo1809Id = "OSBaseUpToWindows1809";
        public const string OSBaseUpTo1809ReservedId = "OSBaseUpToWindows1809Reserved";
        public const string OSBaseOnward1903Id = "OSBaseOnwardWindows1903";
        public const string OSBaseOnward1903ReservedId = "OSBaseOnwardWindows1903Reserved";
        #endregion
        /// <summary>
        /// The static initializer builds the list once. The property has no setter, but the List
        /// behind it can still be changed through IList. Every entry passes InstallationType.None.
        /// No condition refers to another entry, so any link between entries, such as LocalDB
        /// versus Express, comes only from reading the same configuration values.
        /// </summary>
        public static IList<Common.Package<PackageCombinationConfiguration, InstallationType>> PackageList { get; } =
            new List<Common.Package<PackageCombinationConfiguration, InstallationType>>
            {
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    SQLServerLocalDBPackage86Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType != SqlServerInstallationType.None &&
                         c.SqlServerInstallationType != SqlServerInstallationType.External &&
                         !c.CheckSqlServerLocalDBInstanceExists() && c.IsInstallLocalDBChecked
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    SQLServerLocalDBPackage64Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType != SqlServerInstallationType.None &&
                         c.SqlServerInstallationType != SqlServerInstallationType.External &&
                         c.IsInstallLocalDBChecked && !c.CheckSqlServerLocalDBInstanceExists()
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Sql2014ExpressPackage86Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType != SqlServerInstallationType.None &&
                         c.SqlServerInstallationType != SqlServerInstallationType.External &&
                         !c.IsInstallLocalDBChecked
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Sql2014ExpressUpgradePackage86Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType == SqlServerInstallationType.SQLExpress14Install &&
                         c.CheckSqlServer32BitInstanceExists()
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Sql2014ExpressPatchPackage86Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType == SqlServerInstallationType.SQLExpress12Install &&
                         c.CheckSqlServer32BitInstanceExists()
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Sql2022ExpressPackage64Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType != SqlServerInstallationType.None &&
                         c.SqlServerInstallationType != SqlServerInstallationType.External &&
                         !c.IsInstallLocalDBChecked &&
                         c.SqlServerInstallationType != SqlServerInstallationType.SQLExpress14Install &&
                         c.SqlServerInstallationType != SqlServerInstallationType.SQLExpress12Install
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Sql2022ExpressUpgradePackage64Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType == SqlServerInstallationType.SQLExpress14Install &&
                         c.CheckSqlServer64BitInstanceExists()
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Sql2022ExpressPatchPackage64Id,
                    InstallationType.None,
                    c => c.SqlServerInstallationType == SqlServerInstallationType.SQLExpress12Install &&
                         c.CheckSqlServer64BitInstanceExists()
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Netfx35RedistPackageId,
                    InstallationType.None,
                    c => !OSHelper.IsWindowsServer() &&
                         (!c.IsIISExpressInstalled() || c.IisInstallationType == IisInstallationType.Install)
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    Netfx462RedistPackageId,
                    InstallationType.None,
                    c => !OSHelper.IsWindowsServer() &&
                         (!c.IsIISExpressInstalled() || c.IisInstallationType == IisInstallationType.Install)
                    ),

                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    VCRedistPackage86Id,
                    InstallationType.None,
                    c => !InstallationSoftwareHelper.IsApplicationInstalled("Microsoft Visual C++ 2015-2022 Redistributable (x86)") &&
                         c.IsRemoteWebsiteAvailable
                    ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    VCRedistPackage64Id,
                    InstallationType.None,
                    c => !InstallationSoftwareHelper.IsApplicationInstalled("Microsoft Visual C++ 2015-2022 Redistributable (x64)") &&
                         c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    VLCInstallerIdx86Id,
                    InstallationType.None,
                    c => c.IsInstallVLCChecked &&
                         (!c.IsVLCInstalled() || c.IsVLCInstalled() &&
                          c.IsVLCVersionObsolete(PackageConstants.VlcRequiredVersion)) &&
                         c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    VLCInstallerIdx86ReservedId,
                    InstallationType.None,
                    c => c.IsInstallVLCChecked &&
                         (!c.IsVLCInstalled() || c.IsVLCInstalled() &&
                             c.IsVLCVersionObsolete(PackageConstants.VlcRequiredVersion)) &&
                         !c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    PackageConstants.UninstallVlcInstallerIdx86ReservedId,
                    InstallationType.None,
                    c => c.IsInstallVLCChecked && c.IsVLCInstalled() && c.IsVLCVersionObsolete(PackageConstants.VlcRequiredVersion)),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    PackageConstants.PowerPointViewerX86,
                    InstallationType.None,
                    c => c.IsInstallPowerPointViewerChecked && !c.IsPowerPointViewerInstalled() && c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    PackageConstants.PowerPointViewerX86Reserved,
                    InstallationType.None,
                    c => c.IsInstallPowerPointViewerChecked && !c.IsPowerPointViewerInstalled() &&
                         !c.IsRemoteWebsiteAvailable

                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    PackageConstants.PowerPointViewerX64,
                    InstallationType.None,
                    c => c.IsInstallPowerPointViewerChecked && !c.IsPowerPointViewerInstalled() && c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    PackageConstants.PowerPointViewerX64Reserved,
                    InstallationType.None,
                    c => c.IsInstallPowerPointViewerChecked && !c.IsPowerPointViewerInstalled() && !c.IsRemoteWebsiteAvailable
                ),


                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    OSBaseUpTo1809Id,
                    InstallationType.None,
                    c => (c.IsOSBaseServerOrUpTo1809InstallAllowed() && c.IsInstallOSBaseChecked) &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.OSBaseDriverRegistryName) && c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    OSBaseUpTo1809ReservedId,
                    InstallationType.None,
                    c => (c.IsOSBaseServerOrUpTo1809InstallAllowed() && c.IsInstallOSBaseChecked) &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.OSBaseDriverRegistryName) && !c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    SpacedeskX64Id,
                    InstallationType.None,
                    c => c.IsInstallSpacedeskChecked &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.SpacedeskDriverRegistryName) && c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    SpacedeskX64ReservedId,
                    InstallationType.None,
                    c => c.IsInstallSpacedeskChecked &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.SpacedeskDriverRegistryName) && !c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    SpacedeskX86Id,
                    InstallationType.None,
                    c => c.IsInstallSpacedeskChecked &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.SpacedeskDriverRegistryName) && c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    SpacedeskX86ReservedId,
                    InstallationType.None,
                    c => c.IsInstallSpacedeskChecked &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.SpacedeskDriverRegistryName) && !c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    OSBaseOnward1903Id,
                    InstallationType.None,
                    c => (!c.IsOSBaseServerOrUpTo1809InstallAllowed() &&
                         c.IsInstallOSBaseChecked) &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.OSBaseDriverRegistryName) && c.IsRemoteWebsiteAvailable
                ),
                new Common.Package<PackageCombinationConfiguration, InstallationType>(
                    OSBaseOnward1903ReservedId,
                    InstallationType.None,
                    c => (!c.IsOSBaseServerOrUpTo1809InstallAllowed() &&
                         c.IsInstallOSBaseChecked) &&
                         !InstallationSoftwareHelper.IsApplicationInstalled(PackageConstants.OSBaseDriverRegistryName) && !c.IsRemoteWebsiteAvailable
                ),
            };

    }

}
