/*
 * Finds the screen with the package's ScreenId in ScreenManager.ScreenInfoList. Its content
 * manager then creates, updates, turns on or turns off the given schedule.
 */
using System.Linq;
using AldeLix.DraroLio.ScreenManager;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;

namespace AldeLix.CommandPackageEntities
{
    /// <summary>
    /// Adds, changes, turns on or off a schedule of a screen.
    /// </summary>
    public class ScheduleActionsCommandPackage : AbstractCommandPackage
    {
        public ScheduleAction ScheduleAction { get; set; }

        public Schedule Schedule { get; set; }

        public override bool Action()
        {
            var contentManager = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId)?.ContentManager;
            // Every action needs a schedule, so a missing schedule fails here before the switch.
            // An unknown screen or a screen without a content manager fails the same way.
            if (contentManager == null || Schedule == null)
            {
                return false;
            }
            switch (ScheduleAction)
            {
                case ScheduleAction.Create:
                    contentManager.CreateSchedule(Schedule);
                    break;
                case ScheduleAction.Update:
                    contentManager.UpdateSchedule(Schedule);
                    break;
                case ScheduleAction.TurnOn:
                    contentManager.TurnOnSchedule(Schedule);
                    break;
                case ScheduleAction.TurnOff:
                    contentManager.TurnOffSchedule(Schedule);
                    break;
            }
            // Returns true even for an action value that no case handles.
            return true;
        }
    }
}
