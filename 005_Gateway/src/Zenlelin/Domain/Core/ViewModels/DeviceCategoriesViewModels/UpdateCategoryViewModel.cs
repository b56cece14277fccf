namespace Zenlelin.Domain.Core.ViewModels.DeviceCategoriesViewModels
{
    /// <summary>
    /// A device category's change.
    /// </summary>
    public class UpdateCategoryViewModel
    {
    }
}
