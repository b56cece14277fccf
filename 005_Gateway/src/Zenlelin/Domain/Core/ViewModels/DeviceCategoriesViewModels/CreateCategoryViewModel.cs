namespace Zenlelin.Domain.Core.ViewModels.DeviceCategoriesViewModels
{
    /// <summary>
    /// A new device category.
    /// </summary>
    public class CreateCategoryViewModel
    {
        public string Name { get; set; }
    }
}
