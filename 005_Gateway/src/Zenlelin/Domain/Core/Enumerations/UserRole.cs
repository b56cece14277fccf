namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// Roles by the id of their AspNetRoles row.
    /// </summary>
    public enum UserRole
    {
        Companyadmin = 1
    }
}
