/*
 * String constants shared by the wizard. They hold the registry names that the driver checks
 * match, the display names that the installed-software lookups match, a minimum version string,
 * and package ids with x86, x64 and reserved variants.
 */
namespace BRINENIA.WPFWizard.Constants
{
    /// <summary>
    /// Package ids and the display names the installed-software checks look for.
    /// </summary>
    public static class PackageConstants
    {
        public const string SpacedeskDriverRegistryName = "spacedesk";
        public const string OSBaseDriverRegistryName = "OSBase";
        public const string VlcDisplayName = "VLC media player";
        public const string PowerPointViewerDisplayName = "Microsoft PowerPoint Viewer";
        /// <summary>
        /// Kept in dotted numeric form, the form System.Version parsing accepts.
        /// </summary>
        public const string VlcRequiredVersion = "3.0.0";

        public const string UninstallVlcInstallerIdx86ReservedId = "UninstallVLCInstaller_x86_Reserved";
        public const string PowerPointViewerX86 = "PowerPointViewer_x86";
        public const string PowerPointViewerX86Reserved = "PowerPointViewer_x86_Reserved";
        public const string PowerPointViewerX64 = "PowerPointViewer_x64";
        public const string PowerPointViewerX64Reserved = "PowerPointViewer_x64_Reserved";
    }
}
