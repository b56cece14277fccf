namespace Zenlelin.Domain.Core.ViewModels.WidgetsViewModel
{
    /// <summary>
    /// A widget application's change, or the application as it is kept.
    /// </summary>
    public class UpdateSchemaDeploymentViewModel : SchemaDeploymentViewModel
    {
        public int Id { get; set; }
    }
}
