/*
 * Maps each active display's Windows source id, as a string, to that screen's bounds and a 1-based
 * screen number, and declares the Win32 display-configuration and window-positioning interop this
 * needs. GetPositionsAndWindowsIdsByScreenNumber queries the active display paths and modes, then
 * matches each source mode's rectangle against the list built by windowsIdByScreenRectangle. That
 * list numbers Screen.AllScreens either by position or by an entry's index in the sorted
 * monitorsInfo list. All three results are cached in static fields and rebuilt whenever a field is
 * null or empty. ResetDisplayPositionsCache clears them together, so the next call recomputes from
 * the current hardware.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static DisplayDevInformation.DisplayDevInformation;

namespace ChromiumConcept
{
    public static class Win32ApiHelper
    {
        #region DLL Imports
        /// <summary>
        /// Changes a window's position, size and z-order; the SWP_ bits in wFlags choose which of
        /// these stay unchanged and whether the window is shown or hidden.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, Int32 hWndInsertAfter, Int32 x, Int32 Y, Int32 cx, Int32 cy, Int32 wFlags);
        /// https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-showwindowasync
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-getdisplayconfigbuffersizes
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(
          QUERY_DEVICE_CONFIG_FLAGS Flags,
          out uint NumPathArrayElements,
          out uint NumModeInfoArrayElements);

        // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-querydisplayconfig
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(
          QUERY_DEVICE_CONFIG_FLAGS Flags,
          ref uint NumPathArrayElements,
          [Out] DISPLAYCONFIG_PATH_INFO[] PathInfoArray,
          ref uint NumModeInfoArrayElements,
          [Out] DISPLAYCONFIG_MODE_INFO[] ModeInfoArray,
          IntPtr CurrentTopologyId);

        // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-displayconfiggetdeviceinfo
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(
            ref DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName);
        #endregion

        #region Consts
        /// <summary>
        /// nCmdShow values for ShowWindowAsync.
        /// </summary>
        public const int SW_SHOW = 5;
        /// <summary>
        /// Bit flags for the wFlags argument of SetWindowPos, combined with OR; for example
        /// SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER is 7 and leaves position, size and z-order
        /// untouched.
        /// </summary>
        public const short SWP_NOMOVE = 2;
        public const short SWP_NOSIZE = 1;
        public const short SWP_NOZORDER = 4;
        public const short SWP_SHOWWINDOW = 64;
        public const short SWP_HIDEWINDOW = 128;
        public const int SW_SHOWMAXIMIZED = 3;

        /// <summary>
        /// Return value of the display-config functions on success; any other value is wrapped in a
        /// Win32Exception, which supplies the system message text for that code.
        /// </summary>
        public const int ERROR_SUCCESS = 0x0;
        #endregion
        #region Methods
        #region MethodGetDisplaysPositions
        /// <summary>
        /// Builds the map from source id to (screen bounds, screen number), or returns the cached
        /// one. Failures are logged and swallowed, so the caller receives whatever entries were
        /// added before the error, possibly none. An empty result does not count as a cache hit, so
        /// the next call repeats the whole query.
        /// </summary>
        public static Dictionary<string, Tuple<Rectangle, int>> GetPositionsAndWindowsIdsByScreenNumber()
        {
            if (_positionsAndWindowsIdsByScreenNumber == null || !_positionsAndWindowsIdsByScreenNumber.Any())
            {
                log.Info("Starting init. of positionsAndWindowsIdsByScreenNumber");
                // The new dictionary is assigned to the field before it is filled, so if an
                // exception stops the loop the field holds a partial map, and a non-empty partial
                // map is then served from the cache on later calls.
                _positionsAndWindowsIdsByScreenNumber = new Dictionary<string, Tuple<Rectangle, int>>();

                try
                {
                    uint pathCount, modeCount;
                    // Only active paths are counted, matching the flag passed to
                    // QueryDisplayConfig below; both calls need the same flags for the counts to
                    // fit the arrays.
                    var result = GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount);
                    if (result != ERROR_SUCCESS)
                    {
                        throw new Win32Exception(result);
                    }

                    log.InfoFormat($"{nameof(GetPositionsAndWindowsIdsByScreenNumber)}: PathCount is {{0}}. ModeCount is {{1}}.", pathCount, modeCount);

                    // Arrays are sized from the counts just read; if the configuration changes
                    // between the two calls, QueryDisplayConfig can fail with an
                    // insufficient-buffer code, which becomes a Win32Exception here and is logged
                    // by the catch.
                    var displayPaths = new DISPLAYCONFIG_PATH_INFO[pathCount];
                    var displayModes = new DISPLAYCONFIG_MODE_INFO[modeCount];
                    result = QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, ref pathCount, displayPaths, ref modeCount, displayModes, IntPtr.Zero);
                    if (result != ERROR_SUCCESS)
                    {
                        throw new Win32Exception(result);
                    }

                    log.InfoFormat($"{nameof(GetPositionsAndWindowsIdsByScreenNumber)}, After QueryDisplayConfig: PathCount is {{0}}. ModeCount is {{1}}.", pathCount, modeCount);

                    // This throws when a screen's device name has no monitorsInfo entry; the catch
                    // below then leaves the map empty.
                    var windowsRectangle = windowsIdByScreenRectangle();

                    // Keeps only modes whose id belongs to a path's source, id 0 included, as source
                    // ids count from zero on each adapter. This filter does not check infoType, so
                    // a target mode with a matching id is also read as a source mode.
                    var relevantModes = displayModes.Where(d =>
                        displayPaths.Select(p => p.sourceInfo.id).Contains(d.id));
                    // relevantModes is a lazy query, so Count() here and the foreach below each
                    // run the filter over every mode again.
                    log.InfoFormat($"{nameof(GetPositionsAndWindowsIdsByScreenNumber)}: Relevant modes count is {{0}}.", relevantModes.Count());
                    foreach (var mode in relevantModes)
                    {
                        // The key is only the source id in decimal, for example id 0 gives "0";
                        // the adapter id is not part of it.
                        var key = mode.id.ToString();
                        // The source-mode position is the screen's top-left corner in desktop
                        // coordinates, and width and height are unsigned, hence the casts to int.
                        // A 1920x1080 screen placed right of a 1920-wide screen at the origin
                        // gives (1920, 0, 1920, 1080).
                        var rect = new Rectangle(mode.modeInfo.sourceMode.position.x, mode.modeInfo.sourceMode.position.y,
                                                 (int)mode.modeInfo.sourceMode.width, (int)mode.modeInfo.sourceMode.height);

                        // A match needs all four values to equal one Screen.Bounds rectangle
                        // exactly; a mode that equals no screen is only logged.
                        var rectAndId = windowsRectangle.FirstOrDefault(p => p.Item1.Equals(rect));
                        if (rectAndId != null)
                        {
                            // A source id repeated on another adapter replaces the earlier entry,
                            // and the loop goes on.
                            _positionsAndWindowsIdsByScreenNumber[key] = rectAndId;
                        }
                        else
                        {
                            log.InfoFormat($"{nameof(GetPositionsAndWindowsIdsByScreenNumber)}: {nameof(rectAndId)} not found for key {{0}}.", key);
                        }
                    }
                }
                catch (Exception excp)
                {
                    // Errors from either Win32 call, from building the screen list or from the
                    // mode loop all end here.
                    log.Error($"{nameof(GetPositionsAndWindowsIdsByScreenNumber)} error", excp);
                }

                log.InfoFormat("Init. of positionsAndWindowsIdsByScreenNumber finished. Returning {0} items.", _positionsAndWindowsIdsByScreenNumber.Count);
            }

            return _positionsAndWindowsIdsByScreenNumber;
        }

        // We know that this is maybe ugly, but it works.
        public static void ResetDisplayPositionsCache()
        {
            // All three caches are dropped together because each layer reads the one below it:
            // clearing only the map would rebuild it from the stale screen list.
            log.Info($"{nameof(ResetDisplayPositionsCache)}() called.");
            _monitorsInfo = null;
            _rectangleByWindowsId = null;
            _positionsAndWindowsIdsByScreenNumber = null;
        }

        /// <summary>
        /// Pairs each Screen.AllScreens entry's Bounds with a 1-based screen number, in AllScreens
        /// order. Without monitor information the number is the position plus one; otherwise the
        /// first screen, if primary, gets 1 and every other screen gets its monitorsInfo index plus
        /// one. The result is cached under the same null-or-empty rule as the map.
        /// </summary>
        private static List<Tuple<Rectangle, int>> windowsIdByScreenRectangle()
        {
            if (_rectangleByWindowsId == null || !_rectangleByWindowsId.Any())
            {
                log.Info($"Starting init. of {nameof(windowsIdByScreenRectangle)}");
                var rectanglesAndIds = new List<Tuple<Rectangle, int>>();

                var screens = Screen.AllScreens;
                for (var x = 0; x < screens.Length; x++)
                {
                    // Every read of monitorsInfo re-runs its initialisation while the list is
                    // empty, so with no monitor data each pass of this loop queries again.
                    var id = 0;
                    if (!monitorsInfo.Any())
                    {
                        id = x + 1;
                    }
                    else
                    {
                        // Only index 0 can take this branch; a primary screen at any other index
                        // goes through the name lookup.
                        if (x == 0 && screens[x].Primary)
                        {   // Rule exception
                            log.Info($"Function '{nameof(windowsIdByScreenRectangle)}', Rule exception - Id is set to 1.");
                            id = 1;
                        }
                        else
                        {
                            // DeviceName is cut at the first space or NUL and a backslash is
                            // appended, so "DISPLAY1\" cannot match inside a name containing
                            // "DISPLAY10\".
                            var nameLength = 0;

                            while (nameLength < screens[x].DeviceName.Length && screens[x].DeviceName[nameLength] != ' ' && screens[x].DeviceName[nameLength] != '\0')
                                ++nameLength;

                            string deviceName = $"{screens[x].DeviceName.Substring(0, nameLength)}\\";
                            if (!monitorsInfo.Any(m => m.Device_Name.Contains(deviceName)))
                            {
                                var monitorsInfoStr = string.Join(
                                    Environment.NewLine,
                                    monitorsInfo.Select(m => $"Device_Name: {m.Device_Name}, Device_ID: {m.Device_ID}, Device_String: {m.Device_String}, Hardware_ID: {m.Hardware_ID};"));

                                log.ErrorFormat($"monitorsInfo Device_Name's has no item that contains '{{0}}'. monitorsInfo Listing: {{1}}", deviceName, monitorsInfoStr);
                                // The exception leaves the method before _rectangleByWindowsId is
                                // assigned, so nothing is cached and the next call tries again.
                                throw new Exception("deviceName not found in monitorsInfo");
                            }

                            // If several entries contain the name, the last one in monitorsInfo
                            // order sets the number; a match at index 2 gives id 3.
                            var matchingMonitor = monitorsInfo.LastOrDefault(m => m.Device_Name.Contains(deviceName));
                            id = monitorsInfo.IndexOf(matchingMonitor) + 1;
                        }
                    }

                    rectanglesAndIds.Add(new Tuple<Rectangle, int>(screens[x].Bounds, id));
                }

                _rectangleByWindowsId = rectanglesAndIds;
                log.InfoFormat($"Init. of {nameof(windowsIdByScreenRectangle)} finished. Returning {{0}} items: {{1}}", _rectangleByWindowsId.Count, string.Join(",", _rectangleByWindowsId.Select(w => w.Item2)));
            }

            return _rectangleByWindowsId;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Logger named after this class and shared by every static member.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Cache for GetPositionsAndWindowsIdsByScreenNumber; null or empty means it still has to
        /// be built.
        /// </summary>
        private static Dictionary<string, Tuple<Rectangle, int>> _positionsAndWindowsIdsByScreenNumber = null;
        /// <summary>
        /// Cache for windowsIdByScreenRectangle, with the same null-or-empty rule.
        /// </summary>
        private static List<Tuple<Rectangle, int>> _rectangleByWindowsId = null;
        /// <summary>
        /// Backing list for monitorsInfo; its order sets the screen numbers, index plus one.
        /// </summary>
        private static List<MONITOR_INFORMATION> _monitorsInfo = null;
        private static object lockGetMonitorsInfo = new object();
        /// <summary>
        /// Builds a deduplicated, sorted monitor list from DisplayDevInformation. Any exception,
        /// such as a FormatException when the text after "UID" in Registry_Key is not numeric,
        /// yields an empty list, and an empty list is rebuilt on the next read.
        /// </summary>
        private static List<MONITOR_INFORMATION> monitorsInfo
        {
            get
            {
                if (_monitorsInfo == null || !_monitorsInfo.Any())
                {
                    log.Info($"Starting init. of {nameof(monitorsInfo)}");
                    try
                    {
                        var os = Environment.OSVersion;
                        // Requires NT 6.1 (Windows 7) or later, such as 6.2 or 10.0.
                        if (os.Platform == PlatformID.Win32NT && (os.Version.Major > 6 || os.Version.Major == 6 && os.Version.Minor >= 1))
                        {
                            var disp = new DisplayDevInformation.DisplayDevInformation();
                            // The first pass keeps one entry per Registry_Key among device names
                            // that do not end in '0'.
                            var monitorsNo0 = disp.AllMonitors.Where(m => m.Device_Name.Last() != '0').GroupBy(m => m.Registry_Key).Select(y => y.First());
                            // The second pass adds names ending in '0' only when their UID number
                            // is not already held by a first-pass entry, again one per
                            // Registry_Key. The number is the text after "UID" parsed as Int64, so
                            // a key ending in UID257 gives 257; if "UID" is absent, IndexOf
                            // returns -1 and parsing starts at index 2 of the key. monitorsNo0 is
                            // lazy, so its UID list is recomputed for each candidate.
                            var monitorsNok0 = disp.AllMonitors.Where(m => m.Device_Name.Last() == '0' &&
                                                                            !monitorsNo0.Select(m0 => Convert.ToInt64(m0.Registry_Key.Substring(m0.Registry_Key.IndexOf("UID") + 3))).Contains(Convert.ToInt64(m.Registry_Key.Substring(m.Registry_Key.IndexOf("UID") + 3))))
                                                                            .GroupBy(m => m.Registry_Key).Select(y => y.First());

                            _monitorsInfo = monitorsNo0.ToList();
                            _monitorsInfo.AddRange(monitorsNok0);
                            // With a repeated Registry_Key, entries are ordered by the single
                            // character after "DISPLAY" and then by UID number, so DISPLAY1 and
                            // DISPLAY12 tie on '1'. Otherwise the UID number alone sets the order;
                            // UIDs 300, 257 and 4096 come out as 257, 300, 4096.
                            if (_monitorsInfo.GroupBy(m => m.Registry_Key).Any(x => x.Count() > 1))
                            {
                                _monitorsInfo = _monitorsInfo.OrderBy(m => m.Device_Name.Substring(m.Device_Name.IndexOf("DISPLAY") + "DISPLAY".Length, 1)).
                                                                                       ThenBy(monitor => Convert.ToInt64(monitor.Registry_Key.Substring(monitor.Registry_Key.IndexOf("UID") + 3))).ToList();
                            }
                            else
                            {
                                _monitorsInfo = _monitorsInfo.OrderBy(monitor => Convert.ToInt64(monitor.Registry_Key.Substring(monitor.Registry_Key.IndexOf("UID") + 3))).ToList();
                            }

                            // Looks for the entry named "DISPLAY1\" and moves it to index 0 so
                            // that it gets id 1. The entry it replaces takes its place.
                            var regularMonitor = _monitorsInfo.FirstOrDefault(m => m.Device_Name.Substring(m.Device_Name.IndexOf("DISPLAY") + "DISPLAY".Length, 2) == "1\\");
                            // With no "DISPLAY1\" entry, regularMonitor is the default value, which
                            // is not in the list, so the swap throws. The catch then leaves
                            // monitorsInfo empty, and callers use the positional ids.
                            if (_monitorsInfo.First().Device_Name != regularMonitor.Device_Name)
                            {
                                // Only these two positions change, so every other monitor keeps
                                // the index, and therefore the screen number, that the sort gave
                                // it.
                                var firstMonitor = _monitorsInfo.First();
                                var regularIndex = _monitorsInfo.IndexOf(regularMonitor);
                                _monitorsInfo[0] = regularMonitor;
                                _monitorsInfo[regularIndex] = firstMonitor;
                            }
                        }
                        else
                        {
                            // Before Windows 7 no monitor list is built; the empty result makes
                            // windowsIdByScreenRectangle number screens by position, and this
                            // branch runs again on each read.
                            log.Info($"Property Get of '{nameof(monitorsInfo)}': Old OS detected.");
                            _monitorsInfo = new List<MONITOR_INFORMATION>();
                        }
                    }
                    catch (Exception excp)
                    {
                        log.Error($"Property Get of '{nameof(monitorsInfo)}' error.", excp);
                        _monitorsInfo = new List<MONITOR_INFORMATION>();
                    }

                    log.InfoFormat($"Init. of {nameof(monitorsInfo)} finished. Returning {{0}} items.", _monitorsInfo.Count);
                }

                return _monitorsInfo;
            }
        }
        #endregion
        #endregion Methods

        #region pInvoke Utils
        /// <summary>
        /// Values for the Flags argument of GetDisplayConfigBufferSizes and QueryDisplayConfig.
        /// </summary>
        public enum QUERY_DEVICE_CONFIG_FLAGS : uint
        {
            QDC_ALL_PATHS = 0x00000001,
            QDC_ONLY_ACTIVE_PATHS = 0x00000002,
            QDC_DATABASE_CURRENT = 0x00000004
        }

        /// <summary>
        /// Request kinds for DISPLAYCONFIG_DEVICE_INFO_HEADER.type; FORCE_UINT32 members in these
        /// enums hold each one at 32 bits to match the native size.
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

        /// <summary>
        /// Tells which member of the mode union holds valid data in a DISPLAYCONFIG_MODE_INFO.
        /// </summary>
        public enum DISPLAYCONFIG_MODE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1,
            DISPLAYCONFIG_MODE_INFO_TYPE_TARGET = 2,
            DISPLAYCONFIG_MODE_INFO_TYPE_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_PIXELFORMAT : uint
        {
            DISPLAYCONFIG_PIXELFORMAT_8BPP = 1,
            DISPLAYCONFIG_PIXELFORMAT_16BPP = 2,
            DISPLAYCONFIG_PIXELFORMAT_24BPP = 3,
            DISPLAYCONFIG_PIXELFORMAT_32BPP = 4,
            DISPLAYCONFIG_PIXELFORMAT_NONGDI = 5,
            DISPLAYCONFIG_PIXELFORMAT_FORCE_UINT32 = 0xffffffff
        }

        public enum DISPLAYCONFIG_ROTATION : uint
        {
            DISPLAYCONFIG_ROTATION_IDENTITY = 1,
            DISPLAYCONFIG_ROTATION_ROTATE90 = 2,
            DISPLAYCONFIG_ROTATION_ROTATE180 = 3,
            DISPLAYCONFIG_ROTATION_ROTATE270 = 4,
            DISPLAYCONFIG_ROTATION_FORCE_UINT32 = 0xffffffff
        }

        public enum DISPLAYCONFIG_SCALING : uint
        {
            DISPLAYCONFIG_SCALING_IDENTITY = 1,
            DISPLAYCONFIG_SCALING_CENTERED = 2,
            DISPLAYCONFIG_SCALING_STRETCHED = 3,
            DISPLAYCONFIG_SCALING_ASPECTRATIOCENTEREDMAX = 4,
            DISPLAYCONFIG_SCALING_CUSTOM = 5,
            DISPLAYCONFIG_SCALING_PREFERRED = 128,
            DISPLAYCONFIG_SCALING_FORCE_UINT32 = 0xffffffff
        }

        public enum DISPLAYCONFIG_SCANLINE_ORDERING : uint
        {
            DISPLAYCONFIG_SCANLINE_ORDERING_UNSPECIFIED = 0,
            DISPLAYCONFIG_SCANLINE_ORDERING_PROGRESSIVE = 1,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED = 2,
            /// <summary>
            /// Upper-field-first is an alias of plain interlaced; both are 2.
            /// </summary>
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_UPPERFIELDFIRST = DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_LOWERFIELDFIRST = 3,
            DISPLAYCONFIG_SCANLINE_ORDERING_FORCE_UINT32 = 0xffffffff
        }

        public enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
        {
            /// <summary>
            /// OTHER and FORCE_UINT32 share 0xffffffff, and INTERNAL is the high bit alone.
            /// </summary>
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER = 0xffffffffu,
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
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_FORCE_UINT32 = 0xffffffff
        }

        /// <summary>
        /// Locally unique adapter identifier split into two 32-bit halves; a source or target id is
        /// unique only together with the adapterId next to it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINTL
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Source side of a path: id is the source number on its adapter, and modeInfoIdx indexes
        /// the mode array returned with the paths.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_SOURCE_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint statusFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_RATIONAL
        {
            public uint Numerator;
            public uint Denominator;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_2DREGION
        {
            public uint cx;
            public uint cy;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
        {
            public UInt64 pixelRate;
            public DISPLAYCONFIG_RATIONAL hSyncFreq;
            public DISPLAYCONFIG_RATIONAL vSyncFreq;
            public DISPLAYCONFIG_2DREGION activeSize;
            public DISPLAYCONFIG_2DREGION totalSize;
            public uint videoStandard;
            public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_TARGET_MODE
        {
            public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
        }

        /// <summary>
        /// Common header for DisplayConfigGetDeviceInfo requests; size must hold the byte size of
        /// the whole request struct, such as Marshal.SizeOf of DISPLAYCONFIG_TARGET_DEVICE_NAME.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public DISPLAYCONFIG_DEVICE_INFO_TYPE type;
            public uint size;
            public LUID adapterId;
            public uint id;
        }

        /// <summary>
        /// Both members start at offset 0, so the same bytes read as either one; only the member
        /// named by infoType holds meaningful values, and the union is as large as its larger
        /// member.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DISPLAYCONFIG_MODE_INFO_UNION
        {
            [FieldOffset(0)]
            public DISPLAYCONFIG_TARGET_MODE targetMode;

            [FieldOffset(0)]
            public DISPLAYCONFIG_SOURCE_MODE sourceMode;
        }

        /// <summary>
        /// One entry of the mode array; id and adapterId name the source or target it describes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_MODE_INFO
        {
            public DISPLAYCONFIG_MODE_INFO_TYPE infoType;
            public uint id;
            public LUID adapterId;
            public DISPLAYCONFIG_MODE_INFO_UNION modeInfo;
        }

        /// <summary>
        /// The private fields are never read here but must stay, in this order, so that
        /// targetAvailable and statusFlags land at their native offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            private DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            private DISPLAYCONFIG_ROTATION rotation;
            private DISPLAYCONFIG_SCALING scaling;
            private DISPLAYCONFIG_RATIONAL refreshRate;
            private DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
            /// <summary>
            /// Marshalled as a 4-byte Win32 BOOL rather than a 1-byte value.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool targetAvailable;
            public uint statusFlags;
        }

        /// <summary>
        /// position is the top-left corner of this source in desktop coordinates and becomes the
        /// Rectangle's origin in the mode loop.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_SOURCE_MODE
        {
            public uint width;
            public uint height;
            public DISPLAYCONFIG_PIXELFORMAT pixelFormat;
            public POINTL position;
        }

        /// <summary>
        /// One active source-to-target link; QueryDisplayConfig writes pathCount of these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
            public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS
        {
            public uint value;
        }

        /// <summary>
        /// Unicode layout: SizeConst counts characters, so the two strings take 64 and 128 UTF-16
        /// units inline, and the marshaller stops reading each one at its first NUL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS flags;
            public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            public UInt16 edidManufactureId;
            public UInt16 edidProductCodeId;
            public uint connectorInstance;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string monitorFriendlyDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string monitorDevicePath;
        }
        #endregion
    }
}
