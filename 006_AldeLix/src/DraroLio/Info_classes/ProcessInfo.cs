/*
 * Records one process with its id, name, window title, executable path, window handle and the
 * screen it belongs to, given by screen name, screen id and index among all screens.
 */
using System;

namespace AldeLix.DraroLio.Info_classes
{
    public class ProcessInfo
    {
        public ProcessInfo()
        {

        }

        public ProcessInfo(int id, string name, string title, string path, string screenName, string screenID, int?index, IntPtr? windowHandle = null)
        {
            // If id is zero or negative, no field is set. The object then matches one from the
            // parameterless constructor, with PID 0 and all strings null.
            if (id > 0)
            {
                PID = id;
                PName = name;
                PTitle = title;
                FullPath = path;
                ScreenName = screenName;
                ScreenID = screenID;
                ScreenIndexInAllScreens = index;
                WindowHandle = windowHandle;
            }
        }

        public int PID { get; set; }
        public string PName { get; set; }
        public string FullPath { get; set; }
        public string ScreenName { get; set; }
        public string PTitle { get; set; }
        public string ScreenID { get; set; }
        public int? ScreenIndexInAllScreens { get; set; }
        public IntPtr? WindowHandle { get; set; }
    }
}
