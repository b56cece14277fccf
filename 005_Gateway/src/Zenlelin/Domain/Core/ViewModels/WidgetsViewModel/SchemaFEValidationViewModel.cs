namespace Zenlelin.Domain.Core.ViewModels.WidgetsViewModel
{
    /// <summary>
    /// A widget schema to validate: a JSON object, as the web client renders it.
    /// </summary>
    public class SchemaFEValidationViewModel
    {
        public string Schema { get; set; }
    }
}
