namespace Zenlelin.Domain.Core.ViewModels.WidgetsViewModel
{
    /// <summary>
    /// A widget application to create.
    /// </summary>
    public class SchemaDeploymentViewModel
    {
    }
}
