namespace Zenlelin.Domain.Core.ViewModels.WidgetsViewModel
{
    /// <summary>
    /// A widget schema to validate.
    /// </summary>
    public class SchemaFEValidationViewModel
    {
    }
}
