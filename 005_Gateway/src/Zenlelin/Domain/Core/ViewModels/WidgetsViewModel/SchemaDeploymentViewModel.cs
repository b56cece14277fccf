namespace Zenlelin.Domain.Core.ViewModels.WidgetsViewModel
{
    /// <summary>
    /// A widget application to create: its title and schema.
    /// </summary>
    public class SchemaDeploymentViewModel : SchemaFEValidationViewModel
    {
        public string Title { get; set; }
    }
}
