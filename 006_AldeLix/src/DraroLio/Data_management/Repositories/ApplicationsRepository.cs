/*
 * Stores and edits ApplicationInfo entries in the shared JSON data file. Each method reads the
 * whole DataSet and changes the application list. When something changed, it writes the whole
 * DataSet back, so screens and schedules are rewritten unchanged. Entries are matched by integer
 * ID. Insert does not check for an existing ID, so duplicates can arise; delete then removes all
 * of them, while the update methods change only the first. The update methods catch any exception
 * and return its message instead. Otherwise they return the fixed success text, including when no
 * entry has the ID and nothing is written.
 */
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Info_classes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLix.DraroLio.Data_management.Repositories
{
    public class ApplicationsRepository : BaseRepository, IApplicationsRepository
    {
        private readonly string _databaseIsUpdatedMessage = "Database is updated";
        /// <summary>
        /// Adds a field-by-field copy of app, so later changes to the caller's object are not
        /// stored; reference-typed values such as Parameters, RssConfigs and BordersSettings are
        /// assigned as references. The ref parameter is never reassigned.
        /// </summary>
        public void InsertApplicationToDb(ref ApplicationInfo app)
        {
            DataSet dataSet = ReadInstance();

            dataSet.ApplicationInfoCollection.Add(new ApplicationInfo
            {
                FullPath = app.FullPath,
                ID = app.ID,
                Parameters = app.Parameters,
                ScreenID = app.ScreenID,
                HideIconInTaskbar = app.HideIconInTaskbar,
                TimeDuration = app.TimeDuration,
                SkipIfNoInternet = app.SkipIfNoInternet,
                IsMuted = app.IsMuted,
                IsContentStretched = app.IsContentStretched,
                RssConfigs = app.RssConfigs,
                BordersSettings = app.BordersSettings,
                IncognitoMode = app.IncognitoMode,
                WindowStateMaximized = app.WindowStateMaximized
            });
            WriteInstance(dataSet);
        }
        public void DeleteApplicationFromDbByApplicationID(int id)
        {
            DataSet dataSet = ReadInstance();
            // RemoveAll drops every entry with the ID; an unknown ID still leads to a full rewrite
            // of the file.
            dataSet.ApplicationInfoCollection.RemoveAll(x => x.ID == id);
            WriteInstance(dataSet);
        }
        public void GetApplicationsByScreenID(ref List<ApplicationInfo> list, string screenID)
        {
            // Replaces the caller's list with a new one rather than filling it; a screen with no
            // applications gives an empty list. ScreenID is compared with ordinary, case-sensitive
            // string equality.
            list = ReadInstance().ApplicationInfoCollection.Where(x => x.ScreenID == screenID).ToList();
        }
        public string UpdateApplicationHideIconInTaskbar(int id, bool hideIcon)
        {
            try
            {
                DataSet dataSet = ReadInstance();
                ApplicationInfo application = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (application != null)
                {
                    int idx = dataSet.ApplicationInfoCollection.IndexOf(application);
                    dataSet.ApplicationInfoCollection[idx].HideIconInTaskbar = hideIcon;
                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (Exception pEx)
            {
                // Any failure in reading, serializing or writing becomes the returned text, so
                // callers must compare the string to tell success from failure.
                return pEx.Message;
            }
        }
        public string UpdateApplicationOverridePlaylistSettingsAndTimeDuration(int id, bool overridePlaylistSettings, TimeSpan timeDuration)
        {
            try
            {
                DataSet dataSet = ReadInstance();
                ApplicationInfo application = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (application != null)
                {
                    int idx = dataSet.ApplicationInfoCollection.IndexOf(application);
                    dataSet.ApplicationInfoCollection[idx].TimeDuration = timeDuration;
                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (Exception pEx)
            {
                return pEx.Message;
            }
        }
        public string UpdateApplicationFullPath(int id, string newPath)
        {
            try
            {
                DataSet dataSet = ReadInstance();
                ApplicationInfo application = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (application != null)
                {
                    int idx = dataSet.ApplicationInfoCollection.IndexOf(application);
                    dataSet.ApplicationInfoCollection[idx].FullPath = newPath;
                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (Exception pEx)
            {
                return pEx.Message;
            }
        }
        public string UpdateApplicationParameters(int id, List<string> newParameters)
        {
            try
            {
                DataSet dataSet = ReadInstance();
                ApplicationInfo application = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (application != null)
                {
                    int idx = dataSet.ApplicationInfoCollection.IndexOf(application);
                    // The given list itself is stored, so passing null sets Parameters to null.
                    dataSet.ApplicationInfoCollection[idx].Parameters = newParameters;
                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (Exception pEx)
            {
                return pEx.Message;
            }
        }
    }
}
