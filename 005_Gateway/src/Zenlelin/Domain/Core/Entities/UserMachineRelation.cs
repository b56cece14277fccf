namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A machine a user may access.
    /// </summary>
    public class UserMachineRelation
    {
        public string MachinePhysicalAddress { get; set; }

        public string UserId { get; set; }
    }
}
