/*
 * Stores ScreenInfo entries in the shared JSON data file and answers lookups by screen ID or by
 * unique ID. Every call rereads the file. Each update finds the first entry whose ScreenID
 * matches, changes a few fields and rewrites the whole DataSet; it does nothing when no entry
 * matches. Lookups return null, or a fixed default, for unknown IDs. Inserting a single screen is
 * built from the update methods, so it depends on them finding the entry just written.
 */
using AldeLix.Helpers;
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Info_classes;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelin.Domain.Core.Constants.Desktop;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.DraroLio.Data_management.Repositories
{
    public class ScreensRepository : BaseRepository, IScreensRepository
    {
        public List<ScreenInfo> GetAllScreensFromDB()
        {
            return ReadInstance().ScreenInfoCollection;
        }
        public string InsertScreenToDb(ref ScreenInfo screenInfo)
        {
            // The ID is set on the caller's object as well as stored, and it is also returned.
            screenInfo.ScreenID = SettingsService.Instance.Config.UseUserIdAsScreenId ? CurrentUserHelper.GetCurrentUserId() : Guid.NewGuid().ToString();

            DataSet dataSet = ReadInstance();

            // Only the ID, name and unique ID are stored at first. Background, time period and
            // automatic mode are applied afterwards by the update calls below, which need the
            // entry already saved. That means four full writes per insert. The entry goes first,
            // so those calls, which update the first screen with the ID, reach it when the ID is
            // the current user's and other screens share it.
            dataSet.ScreenInfoCollection.Insert(0, new ScreenInfo
            {
                ScreenID = screenInfo.ScreenID,
                Name = screenInfo.Name,
                ScreenUniqueID = screenInfo.ScreenUniqueID
            });
            WriteInstance(dataSet);

            // A null BackgroundImage here stores null and forces DisplayBackgroundImage to false.
            UpdateScreenBackgoundImagePath(screenInfo);
            // A TimePeriod of 0 is stored as 60000.
            UpdateScreenSchedulerTimePeriod(screenInfo);
            UpdateAutomaticMode(screenInfo.ScreenID, screenInfo.AutomaticMode);

            return screenInfo.ScreenID;
        }
        /// <summary>
        /// Replaces the whole screen list with copies of the given entries in one write, keeping
        /// their ScreenIDs as given instead of generating new ones. Unlike the single insert, the
        /// background fields are copied as they are, so DisplayBackgroundImage can stay true with a
        /// null image.
        /// </summary>
        public void InsertAllScreensAtOnce(ref List<ScreenInfo> screenInfos)
        {
            DataSet dataSet = ReadInstance();
            dataSet.ScreenInfoCollection = new List<ScreenInfo>();
            foreach (var screenInfo in screenInfos)
            {
                // TimePeriod follows the same rule as UpdateScreenSchedulerTimePeriod: 0 is stored
                // as 60000, while 30000 stays 30000.
                ScreenInfo newScreenInfo = new ScreenInfo
                {
                    ScreenID = screenInfo.ScreenID,
                    Name = screenInfo.Name,
                    ScreenUniqueID = screenInfo.ScreenUniqueID,
                    StartOptions = screenInfo.StartOptions,
                    AssignedPlaylist = screenInfo.AssignedPlaylist,
                    BackgroundImage = screenInfo.BackgroundImage,
                    DisplayBackgroundImage = screenInfo.DisplayBackgroundImage,
                    TimePeriod = (screenInfo.TimePeriod == 0) ? 60000 : screenInfo.TimePeriod,
                    AutomaticMode = screenInfo.AutomaticMode,
                    DuplicatedScreenDeviceId = screenInfo.DuplicatedScreenDeviceId
                };
                dataSet.ScreenInfoCollection.Add(newScreenInfo);
            }
            WriteInstance(dataSet);
        }
        public string GetIDByScreenUniqueID(string screenUniqueID)
        {
            // Returns null when no screen has the unique ID. With several matches the first in
            // list order wins, which after InsertScreenToDb is the newest.
            ScreenInfo screenInfo = ReadInstance().ScreenInfoCollection.FirstOrDefault(x => x.ScreenUniqueID == screenUniqueID);
            return screenInfo?.ScreenID;
        }
        public string GetScreenUniqueIDByID(string id)
        {
            ScreenInfo screenInfo = ReadInstance().ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == id);
            return screenInfo?.ScreenUniqueID;
        }
        public string GetScreenNamebyID(string id)
        {
            ScreenInfo screenInfo = ReadInstance().ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == id);
            return screenInfo?.Name;
        }
        /// <summary>
        /// Returns the stored value as it is, or 1 when the screen is unknown; the 60000 default is
        /// applied only when writing.
        /// </summary>
        public double GetTimePeriod(string screenID)
        {
            ScreenInfo screenInfo = ReadInstance().ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == screenID);
            return screenInfo?.TimePeriod ?? 1;
        }
        public bool IsAutomaticMode(string screenID)
        {
            // An unknown screen counts as automatic.
            bool isAutoMode = true;
            ScreenInfo screenInfo = ReadInstance().ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == screenID);
            return screenInfo?.AutomaticMode ?? isAutoMode;
        }
        public void UpdateScreenBackgoundImagePath(ScreenInfo info)
        {
            DataSet dataSet = ReadInstance();
            ScreenInfo screenInfo = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == info.ScreenID);

            if (screenInfo != null)
            {
                int idx = dataSet.ScreenInfoCollection.IndexOf(screenInfo);
                // Clearing the image also switches display off, whatever
                // info.DisplayBackgroundImage says.
                if (info.BackgroundImage == null)
                {
                    dataSet.ScreenInfoCollection[idx].BackgroundImage = null;
                    dataSet.ScreenInfoCollection[idx].DisplayBackgroundImage = false;
                }
                else
                {
                    dataSet.ScreenInfoCollection[idx].BackgroundImage = info.BackgroundImage;
                    dataSet.ScreenInfoCollection[idx].DisplayBackgroundImage = info.DisplayBackgroundImage;
                }
                WriteInstance(dataSet);
            }
        }
        /// <summary>
        /// Changes only Name, StartOptions and AssignedPlaylist; other fields of info are ignored.
        /// </summary>
        public void UpdateScreenProfile(ScreenInfo info)
        {
            DataSet dataSet = ReadInstance();
            ScreenInfo screenInfo = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == info.ScreenID);
            if (screenInfo != null)
            {
                int idx = dataSet.ScreenInfoCollection.IndexOf(screenInfo);
                dataSet.ScreenInfoCollection[idx].Name = info.Name;
                dataSet.ScreenInfoCollection[idx].StartOptions = info.StartOptions;
                dataSet.ScreenInfoCollection[idx].AssignedPlaylist = info.AssignedPlaylist;
                WriteInstance(dataSet);
            }
        }
        public void UpdateScreenSchedulerTimePeriod(ScreenInfo screenInfo)
        {
            // For example, a TimePeriod of 0 is stored as 60000, and any other value, even a
            // negative one, is stored unchanged.
            double timePeriod = (screenInfo.TimePeriod == 0) ? 60000 : screenInfo.TimePeriod;
            DataSet dataSet = ReadInstance();
            ScreenInfo existingScreenInfo = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == screenInfo.ScreenID);
            if (existingScreenInfo != null)
            {
                int idx = dataSet.ScreenInfoCollection.IndexOf(existingScreenInfo);
                dataSet.ScreenInfoCollection[idx].TimePeriod = timePeriod;
                WriteInstance(dataSet);
            }
        }
        public void UpdateAutomaticMode(string screenID, bool isAutomaticMode)
        {
            DataSet dataSet = ReadInstance();
            ScreenInfo existingScreenInfo = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == screenID);
            if (existingScreenInfo != null)
            {
                int idx = dataSet.ScreenInfoCollection.IndexOf(existingScreenInfo);
                dataSet.ScreenInfoCollection[idx].AutomaticMode = isAutomaticMode;
                WriteInstance(dataSet);
            }
        }
        /// <summary>
        /// Empties only the screen list; applications and schedules are written back untouched,
        /// even those tied to screen IDs.
        /// </summary>
        public void ClearScreensData()
        {
            DataSet dataSet = ReadInstance();
            dataSet.ScreenInfoCollection.Clear();
            WriteInstance(dataSet);
        }
        [Obsolete]
        public void UpdateScreenName(ScreenInfo info)
        {
            // Only the exact empty string is rejected, before any file access; a null or
            // whitespace name passes and is stored.
            if (info.Name == "")
            {
                throw new ArgumentException(ExceptionMessagesDesktopConstants.ScreenNameIsRequired);
            }

            DataSet dataSet = ReadInstance();
            ScreenInfo screenInfo = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == info.ScreenID);
            if (screenInfo != null)
            {
                int idx = dataSet.ScreenInfoCollection.IndexOf(screenInfo);
                dataSet.ScreenInfoCollection[idx].Name = info.Name;
                WriteInstance(dataSet);
            }
        }
    }
}
