// Plain stand-in for Spire.Presentation's licence provider (a commercial renderer, not to be had here). The stand-in
// renders nothing, so it has nothing to unlock: the key is taken and not used.
namespace Spire.Presentation.License
{
    public static class LicenseProvider
    {
        public static void SetLicenseKey(string key)
        {
        }
    }
}
