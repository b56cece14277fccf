/*
 * Names how a layout view is split: not at all, vertically or horizontally.
 */
namespace Zenlelin.Domain.Core.Enumerations
{
    public enum LayoutSplitViewType
    {
        None,
        Vertical,
        Horizontal
    }
}
