namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A group of machines that a manager made (its owner, UserId) and may share with users.
    /// </summary>
    public class DeviceCategory
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string UserId { get; set; }
    }
}
