/*
 * Declares storage operations for screen records: listing and inserting them, mapping between an
 * id and a screen unique id, reading and updating per-screen settings, and clearing all screen
 * data.
 */
using System;
using System.Collections.Generic;
using AldeLix.DraroLio.Info_classes;

namespace AldeLix.DraroLio.Data_management.Base
{
    public interface IScreensRepository
    {
        List<ScreenInfo> GetAllScreensFromDB();
        /// <summary>
        /// Both insert methods take their argument by ref, so an implementation may replace the
        /// caller's object or list, not only change it.
        /// </summary>
        string InsertScreenToDb(ref ScreenInfo screenInfo);
        void InsertAllScreensAtOnce(ref List<ScreenInfo> screenInfo);
        String GetIDByScreenUniqueID(string screenUniqueID);
        String GetScreenUniqueIDByID(string id);
        string GetScreenNamebyID(String id);
        double GetTimePeriod(String screenID);
        bool IsAutomaticMode(String screenID);
        void UpdateScreenBackgoundImagePath(ScreenInfo info);

        void UpdateScreenProfile(ScreenInfo info);

        void UpdateScreenSchedulerTimePeriod(ScreenInfo screenInfo);
        void UpdateAutomaticMode(String screenID, bool isAutomaticMode);
        void ClearScreensData();
    }
}
