namespace AldeLix.Walls.Models
{
    /// <summary>
    /// A wall display to label: its driver index, client IP and Windows display name.
    /// </summary>
    public class IdentityScreenModel
    {
        public int Index { get; set; }

        public string ClientIp { get; set; }

        public string DisplayName { get; set; }
    }
}
