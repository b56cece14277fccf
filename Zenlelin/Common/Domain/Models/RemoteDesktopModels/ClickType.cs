/*
 * Kinds of mouse click for remote desktop input; Left is 0, the default.
 */
namespace Zenlelin.Common.Domain.Models.RemoteDesktopModels
{
    public enum ClickType
    {
        Left,
        Right,
        Double
    }
}
