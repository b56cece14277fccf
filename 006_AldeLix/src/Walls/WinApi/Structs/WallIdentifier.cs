namespace AldeLix.Walls.WinApi.Structs
{
    /// <summary>
    /// Pairs a wall's UID with its index.
    /// </summary>
    public struct WallIdentifier
    {
        public string UID { get; set; }
        public int WallIndex { get; set; }
    }
}
