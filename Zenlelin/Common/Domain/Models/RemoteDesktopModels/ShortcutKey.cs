/*
 * Modifier key for remote desktop input; None is 0, the default.
 */
namespace Zenlelin.Common.Domain.Models.RemoteDesktopModels
{
    public enum ShortcutKey
    {
        None,
        Ctrl,
        Alt,
        Shift
    }
}
