using DisplayDevInformation;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AldeLix.Walls.WinApi.Implementations
{
    public static class Win32ApiHelper
    {

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public const int ERROR_SUCCESS = 0;

        #region Structs

        /// <summary>
        /// The field order and the fixed string sizes of 64 and 128 characters must match the
        /// native layout for DisplayConfigGetDeviceInfo. header.size must be set to the size of
        /// this struct before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS flags;
            public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            public ushort edidManufactureId;
            public ushort edidProductCodeId;
            public uint connectorInstance;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string monitorFriendlyDeviceName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string monitorDevicePath;
        }

        /// <summary>
        /// Possible target flags
        /// 
        /// </summary>
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS
        {
            public uint value;
        }

        /// <summary>
        /// Contains information about the header of the declaration.
        /// </summary>
        public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public DISPLAYCONFIG_DEVICE_INFO_TYPE type;
            public uint size;
            public LUID adapterId;
            public uint id;
        }

        public struct DISPLAYCONFIG_MODE_INFO
        {
            public DISPLAYCONFIG_MODE_INFO_TYPE infoType;
            public uint id;
            public LUID adapterId;
            public DISPLAYCONFIG_MODE_INFO_UNION modeInfo;
        }

        /// <summary>
        /// Both members start at offset 0, so only the view that matches infoType holds meaningful
        /// data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DISPLAYCONFIG_MODE_INFO_UNION
        {
            [FieldOffset(0)]
            public DISPLAYCONFIG_TARGET_MODE targetMode;

            [FieldOffset(0)]
            public DISPLAYCONFIG_SOURCE_MODE sourceMode;
        }

        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;  // _In_
            public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;  // _In_
            public uint flags;                                 // _In_ flags (see DISPLAYCONFIG_PATH_...)
        }

        public struct DISPLAYCONFIG_TARGET_MODE
        {
            public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
        }

        public struct DISPLAYCONFIG_PATH_SOURCE_INFO
        {
            public LUID adapterId;  // _In_  adapter calculated by calling ::QueryDisplayConfig and passing in QDC_ALL_PATHS
            public uint id;          // _In_  source this path is available on.
            public uint modeInfoIdx;// _Out_ index into array of modes
            public uint statusFlags;// combination of DISPLAYCONFIG_SOURCE_*
        }

        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public LUID adapterId;  // _In_   adapter calculated by calling ::QueryDisplayConfig and passing in QDC_ALL_PATHS
            public uint id;          // _In_   target this path is available on.
            public uint modeInfoIdx;// _Out_  index into array of modes
            /// <summary>
            /// These fields must stay in this order and keep these types, because the struct is
            /// copied field by field from native memory. They have no public access here but still
            /// take up their place in the layout.
            /// </summary>
            DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            DISPLAYCONFIG_ROTATION rotation;
            DISPLAYCONFIG_SCALING scaling;
            DISPLAYCONFIG_RATIONAL refreshRate;
            DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;

            /// <summary>
            /// A C# bool marshals as a 4-byte Win32 BOOL, which matches the native field size.
            /// </summary>
            public bool targetAvailable;
            public uint statusFlags; // combination of DISPLAYCONFIG_TARGET_*
        }

        public struct DISPLAYCONFIG_2DREGION
        {
            public uint cx;
            public uint cy;
        }

        public struct POINTL
        {
            public int x;
            public int y;
        }

        public struct DISPLAYCONFIG_SOURCE_MODE
        {
            public uint width;
            public uint height;
            public DISPLAYCONFIG_PIXELFORMAT pixelFormat;
            public POINTL position;
        }

        public struct LUID
        {
            public uint LowPart; // ULONG
            public int HighPart; // LONG
        }

        public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
        {
            public ulong pixelRate;                   // pixel clock rate in Hz
            public DISPLAYCONFIG_RATIONAL hSyncFreq;
            public DISPLAYCONFIG_RATIONAL vSyncFreq;
            public DISPLAYCONFIG_2DREGION activeSize;
            public DISPLAYCONFIG_2DREGION totalSize;

            public uint videoStandard;
            public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
        }

        public struct DISPLAYCONFIG_RATIONAL
        {
            public uint Numerator;
            public uint Denominator;
        }

        #endregion


        #region Enums

        /// <summary>
        /// Properties to indetify the target
        /// </summary>
        public enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
        {
            /// <summary>
            /// OTHER and FORCE_UINT32 share the value 0xFFFFFFFF, so converting that value to a
            /// name can return either one.
            /// </summary>
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER = 0xFFFFFFFF,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HD15 = 0,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SVIDEO = 1,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPOSITE_VIDEO = 2,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPONENT_VIDEO = 3,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DVI = 4,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HDMI = 5,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_LVDS = 6,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_D_JPN = 8,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDI = 9,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EXTERNAL = 10,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EXTERNAL = 12,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED = 13,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDTVDONGLE = 14,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_MIRACAST = 15,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_FORCE_UINT32 = 0xFFFFFFFF
        }

        /// <summary>
        /// Defines the type that is used to queryDisplayconfig
        /// </summary>
        public enum DISPLAYCONFIG_DEVICE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_PREFERRED_MODE = 3,
            DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME = 4,
            DISPLAYCONFIG_DEVICE_INFO_SET_TARGET_PERSISTENCE = 5,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE = 6,
            DISPLAYCONFIG_DEVICE_INFO_FORCE_UINT32 = 0xFFFFFFFF
        }


        public enum DISPLAYCONFIG_MODE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1,
            DISPLAYCONFIG_MODE_INFO_TYPE_TARGET = 2,
            DISPLAYCONFIG_MODE_INFO_TYPE_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_PIXELFORMAT : uint
        {
            DISPLAYCONFIG_PIXELFORMAT_8BPP = 1u,
            DISPLAYCONFIG_PIXELFORMAT_16BPP = 2u,
            DISPLAYCONFIG_PIXELFORMAT_24BPP = 3u,
            DISPLAYCONFIG_PIXELFORMAT_32BPP = 4u,
            DISPLAYCONFIG_PIXELFORMAT_NONGDI = 5u,
            DISPLAYCONFIG_PIXELFORMAT_FORCE_UINT32 = 0xffffffff
        }


        /// <summary>
        /// Flags used in DISPLAYCONFIG_PATH_TARGET_INFO
        /// </summary>
        public enum DISPLAYCONFIG_ROTATION : uint
        {
            DISPLAYCONFIG_ROTATION_IDENTITY = 1,
            DISPLAYCONFIG_ROTATION_ROTATE90 = 2,
            DISPLAYCONFIG_ROTATION_ROTATE180 = 3,
            DISPLAYCONFIG_ROTATION_ROTATE270 = 4,
            DISPLAYCONFIG_ROTATION_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_SCALING : uint
        {
            DISPLAYCONFIG_SCALING_IDENTITY = 1,
            DISPLAYCONFIG_SCALING_CENTERED = 2,
            DISPLAYCONFIG_SCALING_STRETCHED = 3,
            DISPLAYCONFIG_SCALING_ASPECTRATIOCENTEREDMAX = 4,
            DISPLAYCONFIG_SCALING_CUSTOM = 5,
            DISPLAYCONFIG_SCALING_PREFERRED = 128,
            DISPLAYCONFIG_SCALING_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_SCANLINE_ORDERING : uint
        {
            DISPLAYCONFIG_SCANLINE_ORDERING_UNSPECIFIED = 0,
            DISPLAYCONFIG_SCANLINE_ORDERING_PROGRESSIVE = 1,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED = 2,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_UPPERFIELDFIRST = DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_LOWERFIELDFIRST = 3,
            DISPLAYCONFIG_SCANLINE_ORDERING_FORCE_UINT32 = 0xFFFFFFFF
        }

        #endregion


        #region Methods
        /* +++++++++++ IMPORT: Methods to access User32.DLL +++++++++++
         * In order to get all information about all displays, 
         * we need to use a large C++ list structure!
           http://msdn.microsoft.com/en-us/library/windows/desktop/dd162611(v=vs.85).aspx
         * Just like LUID.. http://msdn.microsoft.com/en-us/library/windows/desktop/aa379261(v=vs.85).aspx
             in which HighPart = LONG and LowPart = ULONG
         * */
        // BOOL WINAPI GetDisplayConfigBufferSizes()
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS Flags, out uint NumPathArrayElements, out uint NumModeInfoArrayElements);

        // LONG WINAPI QueryDisplayConfig(()
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS Flags, ref uint NumPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] PathInfoArray, ref uint NumModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] ModeInfoArray, IntPtr CurrentTopologyId);

        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName);

        // +++++++++++ IMPORT END +++++++++++

        #endregion

        #region Microsoft.MediaCenter.UI

        /// <summary>
        /// Flags passed to QueryDisplayConfig
        /// </summary>
        public enum QUERY_DEVICE_CONFIG_FLAGS : uint
        {
            QDC_ALL_PATHS = 0x00000001,
            QDC_ONLY_ACTIVE_PATHS = 0x00000002,
            QDC_DATABASE_CURRENT = 0x00000004
        }

        /// <summary>
        /// Used to identify a display and its position
        /// </summary>
        private static Dictionary<string, Tuple<Rectangle, int>> _positionsAndWindowsIdsByScreenNumber = null;
        private static List<Tuple<Rectangle, int>> _rectangleByWindowsId = null;
        private static List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> _monitorsInfo = null;
        #endregion

        /// <summary>
        /// Resets class level cache (should be called, for example, when resolution been changed)
        /// </summary>
        public static void ResetDisplayPositionsCache()
        {
            _logger.Info("ResetDisplayPositionsCache() called.");
            _monitorsInfo = null;
            _rectangleByWindowsId = null;
            _positionsAndWindowsIdsByScreenNumber = null;
        }

        /// <summary>
        /// Get System Information and associate it to a Screen Number
        /// </summary>
        /// <returns>Dictionary: Screen number + Tuple<Display Rectangle, windows Id></returns>
        #region Dictionary<string, Tuple<Rectangle, int>> GetPositionsAndWindowsIdsByScreenNumber()
        public static Dictionary<string, Tuple<Rectangle, int>> GetPositionsAndWindowsIdsByScreenNumber()
        {
            int apiResult;

            // Results are cached until ResetDisplayPositionsCache runs. An empty result is not
            // cached, so the query runs again on the next call.
            if ((_positionsAndWindowsIdsByScreenNumber == null) || (!_positionsAndWindowsIdsByScreenNumber.Any()))
            {
                _logger.Info("Starting init. of positionsAndWindowsIdsByScreenNumber");
                _positionsAndWindowsIdsByScreenNumber = new Dictionary<string, Tuple<Rectangle, int>>();
                try
                {
                    // Query active paths
                    apiResult = GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount);

                    if (apiResult != ERROR_SUCCESS)
                    {
                        throw new Win32Exception(apiResult);
                    }

                    _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber: PathCount is {0}. ModeCount is {1}.", pathCount, modeCount);

                    // Prepare objects with path Info and modeInfo
                    DISPLAYCONFIG_PATH_INFO[] displayPaths = new DISPLAYCONFIG_PATH_INFO[pathCount];
                    DISPLAYCONFIG_MODE_INFO[] displayModes = new DISPLAYCONFIG_MODE_INFO[modeCount];

                    // get relevant information
                    apiResult = QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, ref pathCount, displayPaths, ref modeCount, displayModes, IntPtr.Zero);
                    // QueryDisplayConfig can fail if the layout changed after the sizes were read.
                    // In that case this call throws and the whole build is abandoned.
                    if (apiResult != ERROR_SUCCESS)
                    {
                        throw new Win32Exception(apiResult);
                    }

                    // The counts are updated to the number of elements actually filled. The loops
                    // below still walk the full arrays, so unused slots are all zero, and for
                    // modes the id-0 filter drops them.
                    _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber, After QueryDisplayConfig: PathCount is {0}. ModeCount is {1}.", pathCount, modeCount);

                    // get screen Positions and rectangles by associate POINT X,Y with its Rectangle
                    var windowsScreenIds = WindowsIdByScreenRectangle();

                    // Keeps source modes whose id is the source id of some active path. Id 0 is
                    // excluded because several screens may share it. Target modes are left out, as
                    // only a source mode holds a position to read through the sourceMode view.
                    var modes = displayModes.Where(modeInfo =>
                          modeInfo.infoType == DISPLAYCONFIG_MODE_INFO_TYPE.DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE
                          && new List<uint>(displayPaths.Select(pathInfo => pathInfo.sourceInfo.id)).Contains(modeInfo.id)
                          && modeInfo.id != 0 // there may be multiple screens using the same ID, and this isn't a screen ID
                          );

                    _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber: Relevant modes count is {0}.", modes.Count());

                    foreach (var item in modes)
                    {
                        // Copies the loop variable so that it is not shared by the lambda below.
                        var mode = item; // protect against changes in foreach

                        var key = mode.id.ToString();

                        var displayRectangle = new Rectangle(mode.modeInfo.sourceMode.position.x, mode.modeInfo.sourceMode.position.y,
                        (int)mode.modeInfo.sourceMode.width, (int)mode.modeInfo.sourceMode.height);

                        // Matching is by exact bounds equality. The source mode position and size
                        // must equal Screen.Bounds, otherwise the mode is only logged and left out
                        // of the result.
                        var rectAndId = windowsScreenIds.FirstOrDefault(p => p.Item1.Equals(displayRectangle));

                        if (rectAndId != null)
                        {
                            // A source of another adapter with the same id keeps the first entry,
                            // and the screens after it are still added.
                            if (!_positionsAndWindowsIdsByScreenNumber.ContainsKey(key))
                                _positionsAndWindowsIdsByScreenNumber.Add(key, rectAndId);
                        }
                        else
                        {
                            _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber: rectAndId not found for key {0}.", key);
                        }
                    }

                }
                catch (Exception ex)
                {
                    _logger.Error("GetPositionsAndWindowsIdsByScreenNumber error", ex);
                }
                _logger.InfoFormat("Init. of positionsAndWindowsIdsByScreenNumber finished. Returning {0} items.", _positionsAndWindowsIdsByScreenNumber.Count);
            }

            return _positionsAndWindowsIdsByScreenNumber;
        }

        #endregion

        #region Get Rectangle for each screen by Windows Id method
        /// <summary>
        /// Using the very well known ApiCall 'EnumDisplayMonitors' positions of monitors are different from (windows) .GetMonitorFriendlyDeviceName()
        /// this will affect the way of doing the bitmaps
        /// we must ensure to have bitmap area from Top Left to Bottom printed correctly
        /// </summary>
        /// <returns>List of Rectangle position Windows Id</returns>
        #region Public static List<Tuple<Rectangle,int>> WindowsIdByScreenRectangle()
        private static List<Tuple<Rectangle, int>> WindowsIdByScreenRectangle()
        {
            // An empty cached list is treated like no cache, so with no screens the work is
            // repeated on every call.
            if ((_rectangleByWindowsId == null) || (!_rectangleByWindowsId.Any()))
            {
                _logger.Info("Starting init. of WindowsIdByScreenRectangle");
                var resultList = new List<Tuple<Rectangle, int>>();

                var screens = System.Windows.Forms.Screen.AllScreens;
                for (var i = 0; i < screens.Count(); i++)
                {
                    var id = 0;
                    // my work around are based on MonitorsInfo, if not loaded, use the screen index + 1
                    if (!MonitorsInfo.Any())
                    {
                        id = i + 1;
                    }
                    else{
                        // the only cases where switching doesn't work correctly is when the first monitor (i==0) is the Primary
                        //  so skipping it by bringing Id = 1.

                        if ((i == 0) && (screens[i].Primary))
                        {
                            _logger.Info("Function 'WindowsIdByScreenRectangle', Rule exception - Id is set to 1.");
                            id = 1;
                        }
                        else
                        {
                            // get the Position of the terminating NULL character
                            int endOffset = 0;
                            while (endOffset < screens[i].DeviceName.Length && screens[i].DeviceName[endOffset] != ' ' && screens[i].DeviceName[endOffset] != 0)
                                endOffset++;

                            // Cuts the name at the first space or NUL character and adds a
                            // trailing backslash, so that "\\.\DISPLAY1" does not also match
                            // "\\.\DISPLAY10" in the Contains test below.
                            string deviceName = screens[i].DeviceName.Substring(0, endOffset) + "\\";

                            if (!MonitorsInfo.Any(m => m.Device_Name.Contains(deviceName)))
                            {

                                var joinedMonitorInfo = string.Join(Environment.NewLine,
                                        MonitorsInfo.Select(m => string.Format("Device_Name: {0}, Device_ID: {1}, Device_String: {2}, Hardware_ID: {3};",
                                        m.Device_Name, m.Device_ID, m.Device_String, m.Hardware_ID )));

                                _logger.ErrorFormat("monitorsInfo Device_Name's has no item that contains '{0}'. monitorsInfo Listing: {1}",
                                    deviceName, joinedMonitorInfo);
                                // A single unmatched screen ends the whole loop. Nothing is
                                // cached, and the exception reaches the try in
                                // GetPositionsAndWindowsIdsByScreenNumber.
                                throw new Exception("deviceName not found in monitorsInfo");
                            }
                        
                            var monitorInfoByDeviceName = MonitorsInfo.LastOrDefault(m => m.Device_Name.Contains(deviceName));
                        
                            // +1 is needed because the controls depend on a 1-based index
                            id = MonitorsInfo.ToList().IndexOf(monitorInfoByDeviceName) + 1;
                        }
                    }

                    resultList.Add(new Tuple<Rectangle, int>(screens[i].Bounds, id));
                        
                }
                _rectangleByWindowsId = resultList;
                _logger.InfoFormat("Init. of WindowsIdByScreenRectangle finished. Returning {0} items: {1}", _rectangleByWindowsId.Count, string.Join(",",_rectangleByWindowsId.Select(w => w.Item2)));
            }

            return _rectangleByWindowsId;
        }
        #endregion
        #endregion

        /// <summary>
        /// Lazy load
        /// same work as monitorsNo0 item2, but monitorsNo0 path not work (with extended monitors) from VB project RENMEMEXProjectorControllerServiceV2
        /// </summary>
        private static List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> MonitorsInfo
        {
            get
            {
                // An empty list counts as not loaded, so every read after a failed or old-OS load
                // runs the whole query again.
                if (_monitorsInfo == null || (!_monitorsInfo.Any())) // lazy loading
                {
                    _logger.Info("Starting init. of monitorsInfo");
                    try
                    {
                        var os = Environment.OSVersion;
                        // 6.1 or any later major version, such as 10.0.
                        if (os.Platform == PlatformID.Win32NT && (os.Version.Major > 6 || os.Version.Major == 6 && os.Version.Minor >= 1)) // Windows 7 or newer?
                        {
                            // get List of monitors
                            var displayDevInformation = new DisplayDevInformation.DisplayDevInformation();

                            // Device_Name.Last() throws on an empty name, which drops the whole
                            // list to empty through the catch below.
                            var monitorsNo0 = displayDevInformation.AllMonitors.Where(m => m.Device_Name.Last() != '0')
                                        .GroupBy(m => m.Registry_Key)
                                        .Select(y => y.First());

                            var monitorsNo0s = displayDevInformation.AllMonitors.Where(m => m.Device_Name.Last() == '0');

                            // Keeps only the "0"-suffixed monitors whose number after "UID" in
                            // Registry_Key is not already among the other monitors, so a display
                            // listed under both suffixes is counted once. Convert.ToInt64 throws
                            // if the text after "UID" is not numeric, and IndexOf returning -1
                            // makes the Substring start at index 2; either failure lands in the
                            // catch and leaves the list empty.
                            var monitorsNot0 = monitorsNo0s.Where(m => !monitorsNo0.Select(m0 => Convert.ToInt64(m0.Registry_Key.Substring(m0.Registry_Key.IndexOf("UID") + 3))).Contains(Convert.ToInt64(m.Registry_Key.Substring(m.Registry_Key.IndexOf("UID") + 3)))).GroupBy(m => m.Registry_Key)
                                        .Select(y => y.First());

                            _monitorsInfo = monitorsNo0.ToList();

                            _monitorsInfo.AddRange(monitorsNot0.ToList());

                            // GroupBy to remove double information of the monitors ('0' or '1' postfix)

                            if (_monitorsInfo.GroupBy(m => m.Registry_Key).Any(x => x.Count() > 1))
                            {
                                // sort but remove (\\.\DISPLAY#) + 0 or 1
                                _monitorsInfo = _monitorsInfo.OrderBy(m => m.Device_Name.Substring(m.Device_Name.IndexOf("DISPLAY") + "DISPLAY".Length, 1))
                                              .ThenBy(monitor => Convert.ToInt64(monitor.Registry_Key.Substring(monitor.Registry_Key.IndexOf("UID") + 3)))
                                              .ToList();
                            }
                            else
                            {
                                // sort
                                _monitorsInfo = _monitorsInfo.OrderBy(monitor => Convert.ToInt64(monitor.Registry_Key.Substring(monitor.Registry_Key.IndexOf("UID") + 3)))
                                   .ToList();                            
                            }
                            
                            // Looks for the entry whose name continues "1\" right after "DISPLAY".
                            // If none matches, primaryMonitor is the default value and reading its
                            // Device_Name on the next line throws, which empties the list through
                            // the catch.
                            var primaryMonitor = _monitorsInfo.FirstOrDefault(m => m.Device_Name.Substring(m.Device_Name.IndexOf("DISPLAY") + "DISPLAY".Length, 2) == "1\\");
                            // Moves the DISPLAY1 entry to index 0 because the Windows ids handed
                            // out below are index + 1, so the primary monitor gets id 1. First()
                            // throws on an empty list, and that is caught below.
                            if (_monitorsInfo.First().Device_Name != primaryMonitor.Device_Name)
                            {
                                var oldFirst = _monitorsInfo.First();
                                var primaryIndex = _monitorsInfo.IndexOf(primaryMonitor);
                                _monitorsInfo[0] = primaryMonitor;
                                // Swaps the two entries instead of inserting, so the count and all
                                // other positions stay the same.
                                _monitorsInfo[primaryIndex >= 0 ? primaryIndex : 1] = oldFirst;
                            }
                        }
                        else
                        {
                            _logger.Info("Property Get of 'monitorsInfo': Old OS detected.");
                            _monitorsInfo = new List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION>();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Property Get of 'monitorsInfo' error.", ex);
                        _monitorsInfo = new List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION>();
                    }
                    _logger.InfoFormat("Init. of monitorsInfo finished. Returning {0} items.", _monitorsInfo.Count);
                }
                return _monitorsInfo;
            }
        }

    }
}
