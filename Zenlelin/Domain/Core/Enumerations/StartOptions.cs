/*
 * Start options: None, the default zero value, or AutoStart.
 */
namespace Zenlelin.Domain.Core.Enumerations
{
    public enum StartOptions
    {
        None,
        AutoStart
    }
}
