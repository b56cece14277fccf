namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A device category shared with a user.
    /// </summary>
    public class UserDeviceCategoryRelation
    {
        public int CategoryId { get; set; }

        public string UserId { get; set; }
    }
}
