namespace Zenlelin.Common.Domain.Constants
{
    /// <summary>
    /// Constants shared by the parts.
    /// </summary>
    public static class CommonConstants
    {
    }
}
