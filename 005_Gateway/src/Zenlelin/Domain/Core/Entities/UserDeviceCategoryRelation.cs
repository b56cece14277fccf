namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A device category shared with a user.
    /// </summary>
    public class UserDeviceCategoryRelation
    {
    }
}
