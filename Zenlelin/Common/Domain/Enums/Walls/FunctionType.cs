namespace Zenlelin.Common.Domain.Enums.Walls
{
    /// <summary>
    /// What a monitor does in a preset.
    /// </summary>
    public enum FunctionType
    {
        Wall,
        Duplicate,
        Extended
    }
}
