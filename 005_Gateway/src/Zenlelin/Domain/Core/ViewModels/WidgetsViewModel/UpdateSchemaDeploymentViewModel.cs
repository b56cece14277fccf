namespace Zenlelin.Domain.Core.ViewModels.WidgetsViewModel
{
    /// <summary>
    /// A widget application's change.
    /// </summary>
    public class UpdateSchemaDeploymentViewModel
    {
    }
}
