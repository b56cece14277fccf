/*
 * Storage contract for the applications assigned to a screen. Insert takes its ApplicationInfo by
 * ref, and the screen query fills a list the caller passes by ref. Each update changes one setting
 * of one application by id and returns a string.
 */
using System;
using System.Collections.Generic;
using AldeLix.DraroLio.Info_classes;

namespace AldeLix.DraroLio.Data_management.Base
{
    public interface IApplicationsRepository
    {
        void InsertApplicationToDb(ref ApplicationInfo app);

        void DeleteApplicationFromDbByApplicationID(int id);

        void GetApplicationsByScreenID(ref List<ApplicationInfo> list, string screenID);

        string UpdateApplicationHideIconInTaskbar(int id, bool hideIcon);

        string UpdateApplicationOverridePlaylistSettingsAndTimeDuration(int id, bool overridePlaylistSettings, TimeSpan timeDuration);

        string UpdateApplicationFullPath(int id, string newPath);

        string UpdateApplicationParameters(int id, List<string> newParameters);
    }
}
