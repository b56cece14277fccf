namespace Zenlelin.Common.Domain.Enums.Licensing
{
    /// <summary>
    /// The products a licence is issued for.
    /// </summary>
    public enum SoftwareTypes
    {
        RenmeMex,
        Mcp
    }
}
