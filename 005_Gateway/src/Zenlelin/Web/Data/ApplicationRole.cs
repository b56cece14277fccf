namespace Zenlelin.Web.Data
{
    /// <summary>
    /// A row of AspNetRoles.
    /// </summary>
    public class ApplicationRole
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
