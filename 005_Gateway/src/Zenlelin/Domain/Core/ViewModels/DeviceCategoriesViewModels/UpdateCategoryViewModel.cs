namespace Zenlelin.Domain.Core.ViewModels.DeviceCategoriesViewModels
{
    /// <summary>
    /// A device category's change.
    /// </summary>
    public class UpdateCategoryViewModel
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
