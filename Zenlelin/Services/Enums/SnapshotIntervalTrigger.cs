namespace Zenlelin.Services.Enums
{
    /// <summary>
    /// What the snapshot-interval file asks of the desktop client: nothing (ForceReload, the client's own
    /// setting), a short burst of one-second snapshots, or a five-second cache policy for a while.
    /// </summary>
    public enum SnapshotIntervalTrigger
    {
        ForceReload = 0,
        DecreaseSnapshotInterval = 1,
        TemporaryCachePolicy = 2
    }
}
