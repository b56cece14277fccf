using System.Linq;
using AldeLix.DraroLio.ScreenManager;
using Zenlelin.Domain.Core.Entities;

namespace AldeLix.CommandPackageEntities
{
    /// <summary>
    /// Plays a playlist on a screen in place of what it shows.
    /// </summary>
    public class ChangeScreenCommandPackage : AbstractCommandPackage
    {
        public Playlist Playlist { get; set; }

        public override bool Action()
        {
            var screen = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);
            if (screen == null || Playlist == null)
            {
                return false;
            }
            screen.ContentManager.StartContent(Playlist);
            return true;
        }
    }
}
