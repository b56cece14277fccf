/*
 * Where a client installer comes from; FromSecondAppStorage is 0, the default.
 */
namespace Zenlelin.Common.Domain.BindingModels
{
    public enum ClientInstallerSources
    {
        FromSecondAppStorage,
        FromRenmemexApp
    }
}
