using Zenlelin.Infrastructure.Interfaces.RealTimeInteraction;

namespace AldeLix.CommandPackageEntities
{
    /// <summary>
    /// A hub command for one screen of the machine.
    /// </summary>
    public abstract class AbstractCommandPackage : ICommandPackage
    {
        public string ScreenId { get; set; }

        public string NotifyIconTitle { get; set; }

        public string NotifyIconText { get; set; }

        public abstract bool Action();
    }
}
