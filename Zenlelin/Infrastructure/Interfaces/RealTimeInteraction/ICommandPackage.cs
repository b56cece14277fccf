namespace Zenlelin.Infrastructure.Interfaces.RealTimeInteraction
{
    /// <summary>
    /// A command the Gateway sends a desktop client through the hub; the client shows its title and text, then runs it.
    /// </summary>
    public interface ICommandPackage
    {
        string NotifyIconTitle { get; set; }

        string NotifyIconText { get; set; }

        bool Action();
    }
}
