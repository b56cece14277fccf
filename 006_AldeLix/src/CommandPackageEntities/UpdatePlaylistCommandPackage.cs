/*
 * Applies an updated playlist to each screen that is currently running a playlist with the same
 * Id. Action checks that the playlist has items and starts a background thread, then returns at
 * once. On that thread, update compares item Ids on each matching screen. It removes items that
 * are no longer listed, synchronizes files for newly listed items, converts them for the screen
 * and either restarts the content or adds each one to the running content. It then stores the new
 * playlist on the screen. Failures are logged, shown as a tray notification and reported to the
 * server.
 */
using System;
using System.Linq;
using log4net;
using AldeLix.Services.Singletones;
using AldeLix.DraroLio.Util;
using Zenlelin.Common;
using Zenlelin.Common.Extensions;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using AldeLix.Services.UIworkers;
using Zenlelin.Domain.Core.Enumerations;
using AldeLix.DraroLio.ScreenManager;

namespace AldeLix.CommandPackageEntities
{
    /// <summary>
    /// Declares an update on already started playlist 
    /// </summary>
    public class UpdatePlaylistCommandPackage : AbstractCommandPackage
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The new state of the playlist: its Id selects the screens to update, and its items are
        /// the target set.
        /// </summary>
        public Playlist Playlist { get; set; }
        /// <summary>
        /// Returns true once the worker thread has started, not when the update is done. False
        /// means nothing was started, for example when the item list is empty.
        /// </summary>
        public override bool Action()
        {
            if(Playlist == null || Playlist.PlaylistItems == null || !Playlist.PlaylistItems.Any())
                return false;
            // Errors on this thread never reach the caller; they are handled by the catch blocks
            // in update.
            new System.Threading.Thread(update).Start();        
            return true;

        }

        private void update()
        {
            try
            {
                // A screen with no current playlist gives a null Id through ?. and is not matched.
                var screens = ScreenManager.ScreenInfoList.Where(scr => scr.CurrentPlaylist?.Id == Playlist.Id).ToList();
                if(!screens.Any())
                    return;
                foreach (var scr in screens)
                {
                    var currentPlaylistOnScreen = scr.CurrentPlaylist;
                    // Also requires the screen's own item list to be non-null, because both
                    // comparisons below enumerate it.
                    if (currentPlaylistOnScreen != null && currentPlaylistOnScreen.Id == this.Playlist.Id
                        && currentPlaylistOnScreen.PlaylistItems != null)
                    {
                        // Items are matched by Id only. For example, if the screen has A,B,C and
                        // the new playlist has B,C,D, then A is removed here and D is added below.
                        var playlistItemsShouldBeRemoved = currentPlaylistOnScreen.PlaylistItems.Where(x =>
                          !this.Playlist.PlaylistItems.Any(y => y.Id == x.Id));

                        if (playlistItemsShouldBeRemoved.Any())
                        {
                            // This inner try means a removal failure still lets the additions and
                            // the playlist assignment go ahead for this screen.
                            try
                            {
                                foreach (var playlistItem in playlistItemsShouldBeRemoved)
                                    scr.RemoveAppFromCurrentRuntime(playlistItem.Id);
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex);
                                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.RemovingApplicationError,
                                    ex.Message, 5, System.Windows.Forms.ToolTipIcon.Error);
                                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.RemovingAppFromOngoingPlaylist, ex.Message), scr, ex);
                            }
                        }
                        var playlistItemsShouldBeAdded = this.Playlist.PlaylistItems.Where(x => // to avoid re-adding already added items
                          !currentPlaylistOnScreen.PlaylistItems.Any(y => y.Id == x.Id)).ToList();

                        if (playlistItemsShouldBeAdded.Any())
                        {
                            SynchService.SynchFiles(playlistItemsShouldBeAdded);
                            try
                            {
                                // Items that Nativize returns as null are dropped. If all of them
                                // are null, nothing is added, but the playlist is still replaced.
                                var appsInfosToAdd = playlistItemsShouldBeAdded.Select(x => NativizeApp.Nativize(x, scr))
                               .Where(x => x != null).ToList();

                                if (appsInfosToAdd.Any())
                                {
                                    var contentMgr = scr.ContentManager;
                                    // In WorkingHours mode the whole playlist is started through
                                    // StartContent instead of adding each app separately.
                                    if (contentMgr.ContentMode == ScreenContentMode.WorkingHours) // if default content(Working hours)                                                              
                                        scr.ContentManager.StartContent(Playlist, false);
                                    else
                                    {
                                        foreach (var ai in appsInfosToAdd)
                                            scr.AddAppToCurrentRuntime(ai);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex);
                                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.AddingApplicationError,
                                  ex.Message, 5, System.Windows.Forms.ToolTipIcon.Error);
                                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.AddingAppToOngoingPlaylist, ex.Message), scr, ex);
                            }
                        }
                        // This runs even if removing or adding threw, so the next update compares
                        // against this playlist.
                        scr.CurrentPlaylist = this.Playlist;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.UpdatingApplicationError, ex.Message, 5, System.Windows.Forms.ToolTipIcon.Error);
                // No single screen applies here, so null is passed as the screen.
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.UpdatingPlaylist, ex.Message), null, ex);
            }
        }
    }
}
