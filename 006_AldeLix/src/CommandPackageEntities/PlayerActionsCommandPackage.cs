/*
 * Finds the screen with the package's ScreenId in ScreenManager.ScreenInfoList. Its content
 * manager is then told to move to the next or previous item, refresh with the given playlist, or
 * stop.
 */
using System.Linq;
using AldeLix.DraroLio.ScreenManager;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;

namespace AldeLix.CommandPackageEntities
{
    /// <summary>
    /// Moves, refreshes or stops what a screen plays.
    /// </summary>
    public class PlayerActionsCommandPackage : AbstractCommandPackage
    {
        public PlayerAction PlayerAction { get; set; }

        /// <summary>
        /// Only the Refresh action reads this.
        /// </summary>
        public Playlist Playlist { get; set; }

        public override bool Action()
        {
            var contentManager = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId)?.ContentManager;
            // Returns false when no screen has this id or the screen has no content manager yet.
            if (contentManager == null)
            {
                return false;
            }
            switch (PlayerAction)
            {
                case PlayerAction.Next:
                    contentManager.MoveNext();
                    break;
                case PlayerAction.Previous:
                    contentManager.MovePrevious();
                    break;
                case PlayerAction.Refresh:
                    contentManager.RefreshContent(Playlist);
                    break;
                case PlayerAction.Stop:
                    contentManager.StopContent(true);
                    break;
            }
            // Returns true for any action, even a value that no case handles, in which case
            // nothing is done.
            return true;
        }
    }
}
