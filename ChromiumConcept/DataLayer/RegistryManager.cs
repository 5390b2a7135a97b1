/*
 * Reads and writes display-wall and mirror settings stored under SOFTWARE\OSBASE in the local
 * machine registry. The constructor opens the base key and its iDisplay and DeviceMap subkeys,
 * throwing if any is missing, and records whether MDISPLAY and WDISPLAY exist; every other member
 * uses those open handles. GetWdisplayProperties and GetRegScreenCount read saved values back as
 * hex-parsed DWORDs. Save rewrites DeviceMap, MDISPLAY and WDISPLAY in three ordered steps, each
 * in its own try block that logs and returns false on the first failure, so earlier steps stay
 * written.
 */
using ChromiumConcept.BusinessLayer.Models;
using ChromiumConcept.Util;
using log4net;
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ChromiumConcept.DataLayer
{
    /// <summary>
    /// User-defined Registry Manager that alerts WDisplay and MDisplay about requested Displays/Walls configurations
    /// </summary>
    public class RegistryManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Properties

        /// <summary>
        /// Opened writable by the constructor and never null afterwards; parent of iDisplay,
        /// MDISPLAY and WDISPLAY.
        /// </summary>
        public RegistryKey OSBASERegKey { get; set; }
        /// <summary>
        /// Holds one DWORD value per screen name plus optional per-monitor subkeys with position
        /// values; Save clears and rebuilds it.
        /// </summary>
        public RegistryKey DeviceMap { get; set; }

        /// <summary>
        /// Null when MDISPLAY did not exist at construction; Save and GetRegScreenCount may replace
        /// it with a newly created key.
        /// </summary>
        public RegistryKey mDisplay { get; set; }
        public RegistryKey wDisplay { get; set; }
        public RegistryKey iDisplay { get; set; }

        /// <summary>
        /// Set only by the constructor, so it reflects the registry at that moment even after Save
        /// creates or clears the keys.
        /// </summary>
        public bool isWDisplayOn { get; set; }
        public bool isMDisplayOn { get; set; }

        /// <summary>
        /// Loaded from iDisplay by the constructor and written back at the start of Save.
        /// </summary>
        public Int32 Quality { get; set; }

        #endregion Properties

        public const string RegKeyBase = @"SOFTWARE\OSBASE";

        /// <summary>
        /// Constructor that opens a RegistryKey to OSBASE in the software hive of the local machine
        /// </summary>
        public RegistryManager()
        {
            // The explicit 64-bit view on a 64-bit OS keeps a 32-bit process from being redirected
            // to the WOW6432Node copy of the hive.
            var hklm = Environment.Is64BitOperatingSystem
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            // Opened writable; OpenSubKey returns null when the key is absent, which the check
            // below turns into an exception.
            OSBASERegKey = hklm.OpenSubKey(RegKeyBase, true);

            if (OSBASERegKey == null)
            {
                throw new Exception(
                    "No active devices were found. Please connect a supported device and run the application again");
            }

            iDisplay = OSBASERegKey.OpenSubKey("iDisplay", true);
            if (iDisplay == null)
            {
                throw new Exception("iDisplay registry key is does not exist");
            }

            // Falls back to 90 when the Quality value is missing; Convert.ToInt32 throws if the
            // stored value cannot be converted.
            Quality = Convert.ToInt32(iDisplay.GetValue("Quality", 90));

            DeviceMap = iDisplay.OpenSubKey("DeviceMap", true);
            if (DeviceMap == null)
            {
                throw new Exception("DeviceMap registry key is does not exist");
            }

            // Both checks need OSBASERegKey, so they run only after the required keys have been
            // opened.
            CheckIfWDisplayOn();
            CheckIfMDisplayOn();
        }

        /// <summary>
        /// Checks if MDisplay keys are available
        /// </summary>
        private void CheckIfMDisplayOn()
        {
            // OpenSubKey gives null for a missing key, which makes isMDisplayOn false and leaves
            // mDisplay null.
            mDisplay = OSBASERegKey.OpenSubKey("MDISPLAY", true);
            isMDisplayOn = mDisplay != null;
        }

        /// <summary>
        /// Checks if WDisplay keys are available
        /// </summary>
        private void CheckIfWDisplayOn()
        {
            // Same pattern as CheckIfMDisplayOn: a missing WDISPLAY key leaves wDisplay null and
            // isWDisplayOn false.
            wDisplay = OSBASERegKey.OpenSubKey("WDISPLAY", true);
            isWDisplayOn = wDisplay != null;
        }

        /// <summary>
        /// Fetches WDisplay properties
        /// </summary>
        /// <returns>WDisplay registry properties</returns>
        public List<Dictionary<string, int>> GetWdisplayProperties()
        {
            // Returns one dictionary per wall, in Wall0, Wall1, ... order, each with the same
            // eight keys that Save writes.
            var wallProperties = new List<Dictionary<string, int>>();

            var wallCount = 0;

            // With no WDISPLAY key, or a WallCount that fails to parse as hex, wallCount stays 0
            // and an empty list is returned.
            if (wDisplay != null)
                Int32.TryParse(Utils.DwordToString(wDisplay, "WallCount"), NumberStyles.HexNumber, null, out wallCount);

            for (var i = 0; i < wallCount; i++)
            {
                // A missing Wall{i} subkey is only logged; the loop still adds a dictionary of all
                // zeros so list index i keeps matching Wall{i}.
                var subkey = wDisplay.OpenSubKey($"Wall{i}");

                if (subkey == null)
                    log.WarnFormat("Subkey {0} not exist!", $"Wall{i}");

                var subPropsDict = new Dictionary<string, int>();

                var displayHeight = 0;

                // Every value is parsed as hex, so a stored DWORD of 1920 arrives as "780" and
                // parses back to 1920; a failed parse leaves 0.
                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "WallDisplayHeight"), NumberStyles.HexNumber, null, out displayHeight);

                subPropsDict.Add("WallDisplayHeight", displayHeight);

                var displayWidth = 0;

                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "WallDisplayWidth"), NumberStyles.HexNumber, null, out displayWidth);

                subPropsDict.Add("WallDisplayWidth", displayWidth);

                var wallHeight = 0;

                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "WallHeight"), NumberStyles.HexNumber, null, out wallHeight);

                subPropsDict.Add("WallHeight", wallHeight);

                var wallWidth = 0;

                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "WallWidth"), NumberStyles.HexNumber, null, out wallWidth);

                subPropsDict.Add("WallWidth", wallWidth);

                var displayCol = 0;

                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "WallDisplayCol"), NumberStyles.HexNumber, null, out displayCol);

                subPropsDict.Add("WallDisplayCol", displayCol);

                var displayRow = 0;

                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "WallDisplayRow"), NumberStyles.HexNumber, null, out displayRow);

                subPropsDict.Add("WallDisplayRow", displayRow);

                var bezelWidth = 0;

                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "BezelWidth"), NumberStyles.HexNumber, null, out bezelWidth);

                subPropsDict.Add("BezelWidth", bezelWidth);

                var bezelHeight = 0;

                if (subkey != null)
                    Int32.TryParse(Utils.DwordToString(subkey, "BezelHeight"), NumberStyles.HexNumber, null, out bezelHeight);

                subPropsDict.Add("BezelHeight", bezelHeight);

                // The subkey is opened read-only per wall and closed before the next iteration.
                if (subkey != null)
                    subkey.Close();

                wallProperties.Add(subPropsDict);
            }

            return wallProperties;
        }

        /// <summary>
        /// Sets the desired WDisplay/MDisplay settings in registry, based on provided configurations (walls, monitors, etc.)
        /// </summary>
        /// <param name="iMonitors"></param>
        /// <param name="mMonitors"></param>
        /// <param name="walls"></param>
        /// <returns>A boolean value indicating if settings were applied successfully, or not.</returns>
        public bool Save(IEnumerable<Monitor> iMonitors, IEnumerable<Monitor> mMonitors, List<Wall> walls)
        {
            log.Info("Save called.");

            // Written before every other step, so the quality setting persists even when a later
            // step fails and Save returns false.
            iDisplay.SetValue("Quality", Quality);

            #region 1. Delete all entries in Device map

            try
            {
                // Step 1 deletes every value but no subkeys; stale monitor subkeys are removed
                // later in step 2.
                foreach (string value in DeviceMap.GetValueNames())
                    DeviceMap.DeleteValue(value);

                if (iMonitors != null && iMonitors.Any())
                {
                    foreach (Monitor monitor in iMonitors)
                    {
                        // Each monitor passed in iMonitors gets value 0; later mirror or wall
                        // entries for the same screen name overwrite it.
                        DeviceMap.SetValue(monitor.ScreenName, 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error while trying to reset DeviceMap.", e);
                // Returning here skips steps 2 and 3, so DeviceMap may be left partly cleared.
                return false;
            }

            #endregion 1. Delete all entries in Device map

            #region 2. Set mirror device map entries and settings

            try
            {
                if (mMonitors != null && mMonitors.Any())
                {
                    // The old handle is closed before CreateSubKey, which opens MDISPLAY if it
                    // exists or creates it otherwise.
                    mDisplay?.Close();
                    mDisplay = OSBASERegKey.CreateSubKey("MDISPLAY");
                    // ScreenCount is the number of distinct GroupId values, e.g. monitors in
                    // groups 1, 1 and 2 give 2.
                    mDisplay.SetValue("ScreenCount", mMonitors.GroupBy(m => m.GroupId).Count(), RegistryValueKind.DWord);
                    foreach (Monitor monitor in mMonitors)
                    {
                        // GroupId.Value throws when a mirror monitor has no group; the catch below
                        // then logs and returns false.
                        DeviceMap.SetValue(monitor.ScreenName, Utils.SetMirrorGroupNumberFormat(monitor.GroupId.Value), RegistryValueKind.DWord);
                    }
                }

                if (walls != null && walls.Any())
                {

                    // Besides building the DeviceMap values, this sets each wall monitor's Id; any
                    // exception it raises is caught by this step's catch.
                    var nativeWalls = nativizeWallsForReg(walls);

                    if (nativeWalls != null)
                    {
                        //adding walls to device map.
                        wDisplay?.Close();
                        // CreateSubKey reopens WDISPLAY or creates it, so the handle from the
                        // constructor is closed first.
                        wDisplay = OSBASERegKey.CreateSubKey("WDISPLAY");
                        // nativizeWallsForReg gives every wall a list, an empty one for a wall
                        // without monitors, so this count matches the Wall subkeys written.
                        wDisplay.SetValue("WallCount", walls.Count(), RegistryValueKind.DWord);
                        foreach (List<KeyValuePair<string, UInt32>> nativeWall in nativeWalls)
                        {
                            // IndexOf is used as the wall number; nativeWalls and walls line up
                            // index by index, so ElementAt picks the matching wall.
                            int wallIdx = nativeWalls.IndexOf(nativeWall);
                            string subKeyName = $"Wall{wallIdx}";
                            Wall wall = walls.ElementAt(wallIdx);

                            // Reuses an existing Wall{n} subkey or creates it with read/write
                            // access for the geometry values below.
                            var subKey = wDisplay.OpenSubKey(subKeyName, true);

                            if (subKey == null)
                            {
                                subKey = wDisplay.CreateSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                            }

                            // These value names match the ones GetWdisplayProperties reads back.
                            subKey.SetValue("WallDisplayHeight", wall.ResolutionH, RegistryValueKind.DWord);
                            subKey.SetValue("WallDisplayWidth", wall.ResolutionW, RegistryValueKind.DWord);
                            subKey.SetValue("WallDisplayCol", wall.Columns, RegistryValueKind.DWord);
                            subKey.SetValue("WallDisplayRow", wall.Rows, RegistryValueKind.DWord);
                            subKey.SetValue("BezelWidth", wall.BeselCorrectionW, RegistryValueKind.DWord);
                            subKey.SetValue("BezelHeight", wall.BeselCorrectionH, RegistryValueKind.DWord);
                            subKey.SetValue("WallWidth", wall.WallWidth, RegistryValueKind.DWord);
                            subKey.SetValue("WallHeight", wall.WallHeight, RegistryValueKind.DWord);
                            // The wall subkey is closed before the DeviceMap writes for this
                            // wall's monitors.
                            subKey.Close();

                            foreach (var tup in nativeWall)
                            {
                                // RegistryKey.SetValue with DWord expects an int, so the uint is
                                // cast; in an unchecked context values above 0x7FFFFFFF keep their
                                // 32 bits but become negative.
                                DeviceMap.SetValue(tup.Key, (Int32)tup.Value, RegistryValueKind.DWord);
                            }

                            // Per-monitor subkeys hold explicit geometry only for walls that are
                            // not aligned.
                            foreach (Monitor monitor in wall.Monitors ?? new List<Monitor>())
                            {
                                var monKey = DeviceMap.OpenSubKey(monitor.ScreenName, true);
                                // An aligned wall never creates a monitor subkey; it only clears
                                // the values of one that already exists.
                                if (monKey == null && !wall.IsAligned)
                                    monKey = DeviceMap.CreateSubKey(monitor.ScreenName);

                                if (monKey != null)
                                {
                                    if (wall.IsAligned)
                                    {

                                        // Passing false keeps DeleteValue from throwing when the
                                        // value is absent.
                                        monKey.DeleteValue("Width", false);
                                        monKey.DeleteValue("Height", false);
                                        monKey.DeleteValue("Rotation", false);
                                        monKey.DeleteValue("OriginX", false);
                                        monKey.DeleteValue("OriginY", false);

                                    }
                                    else
                                    {
                                        monKey.SetValue("Width", monitor.Width, RegistryValueKind.DWord);
                                        monKey.SetValue("Height", monitor.Height, RegistryValueKind.DWord);
                                        monKey.SetValue("Rotation", monitor.Angle, RegistryValueKind.DWord);
                                        monKey.SetValue("OriginX", monitor.LeftPosition, RegistryValueKind.DWord);
                                        monKey.SetValue("OriginY", monitor.TopPosition, RegistryValueKind.DWord);
                                    }

                                    monKey.Dispose();
                                }
                            }
                        }
                    }
                }

                // Removes DeviceMap subkeys not named after any wall monitor: all of them when
                // walls is null or empty, otherwise e.g. subkeys A and B with wall monitors A
                // delete only B.
                var deleteList = walls == null
                    ? DeviceMap.GetSubKeyNames()
                    : DeviceMap.GetSubKeyNames().Where(k => walls.Where(w => w.Monitors != null).SelectMany(w => w.Monitors).All(m => m.ScreenName != k));

                foreach (string entry in deleteList)
                    DeviceMap.DeleteSubKey(entry);
            }
            catch (Exception e)
            {
                log.Error("Error while trying to set mirror monitors and walls.", e);
                return false;
            }

            #endregion 2. Set mirror device map entries and settings

            #region 3. Apply removes

            try
            {
                // Step 3 runs only for empty inputs: no mirror monitors drops ScreenCount from
                // MDISPLAY but keeps the key.
                if (mMonitors == null || !mMonitors.Any())
                {
                    try
                    {
                        if (mDisplay != null)
                        {
                            // Reopened by name rather than through mDisplay, which may already
                            // have been closed or replaced.
                            var subkey = OSBASERegKey.OpenSubKey("MDISPLAY", true);
                            if (subkey.GetValue("ScreenCount") != null)
                            {
                                subkey.DeleteValue("ScreenCount");
                            }

                            subkey.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                        return false;
                    }
                }

                //sets the walls back to 0
                if (walls == null || !walls.Any())
                {
                    try
                    {
                        // With no walls, every subkey whose name starts with "wall" in any letter
                        // case is deleted and WallCount is reset.
                        var subkey = OSBASERegKey.OpenSubKey("WDISPLAY", true);
                        if (subkey != null)
                        {
                            foreach (string key in subkey.GetSubKeyNames()
                                    .Where(s => s.ToLower().StartsWith("wall")))
                            {
                                subkey.DeleteSubKey(key);
                            }

                            // This block runs only for a null or empty walls list, so the value
                            // written is 0 either way; an int stored through SetValue becomes a
                            // DWORD.
                            subkey.SetValue("WallCount", walls == null ? 0 : walls.GroupBy(m => m.Id).Count());

                            subkey.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }

            #endregion 3. Apply removes

            log.Info("Save finished.");

            // True only when all three steps completed without an exception.
            return true;
        }

        /// <summary>
        /// Reads ScreenCount, opening mDisplay first when it is not yet open.
        /// </summary>
        public int GetRegScreenCount()
        {
            int ret = 0;
            if (mDisplay == null)
            {
                // Calling this creates MDISPLAY when it is missing, though isMDisplayOn is not
                // updated; a failed parse returns 0.
                mDisplay = OSBASERegKey.CreateSubKey("MDISPLAY", RegistryKeyPermissionCheck.ReadWriteSubTree);
            }

            // Parsed as hex, as in GetWdisplayProperties, because DwordToString gives hex digits.
            int.TryParse(Utils.DwordToString(mDisplay, "ScreenCount"), NumberStyles.HexNumber, null, out ret);

            return ret;
        }

        /// <summary>
        /// Builds, per wall in input order, the list of screen-name and DeviceMap value pairs that
        /// Save writes; a wall with no monitors yields an empty list.
        /// </summary>
        private static List<List<KeyValuePair<string, UInt32>>> nativizeWallsForReg(List<Wall> walls)
        {
            var nativeWallsList = new List<List<KeyValuePair<string, UInt32>>>();
            try
            {
                foreach (Wall wall in walls)
                {
                    var nativeWallMonitors = new List<KeyValuePair<string, UInt32>>();
                    foreach (Monitor monitor in wall.Monitors ?? new List<Monitor>())
                    {
                        // GroupId.Value throws for a monitor without a group, which is logged and
                        // rethrown below.
                        uint group = (uint)monitor.GroupId.Value;
                        // Position is row-major when both Column and Row are set, e.g. column 1,
                        // row 1 on a two-column wall gives 1 + 1 * 2 = 3; otherwise the monitor's
                        // index in the wall list is used.
                        var nativeId = !monitor.Column.HasValue || !monitor.Row.HasValue
                            ? (uint)wall.Monitors.IndexOf(monitor)
                            : (uint)(monitor.Column.Value + (monitor.Row.Value * wall.Columns));

                        // Side effect: the monitor's Id is overwritten with the computed position
                        // number as a decimal string.
                        monitor.Id = nativeId.ToString();
                        // Concatenates the fixed "8000", a rotation digit, the first two hex
                        // digits of the position and the group in hex, e.g. position 3, group 1,
                        // not rotated gives "80000031".
                        var nativeString = String.Concat(
                            "8000",
                            (monitor.IsRotated ? "2" : "0"),
                            nativeId.ToString("X2")[0].ToString(),
                            nativeId.ToString("X2")[1].ToString(),
                            group.ToString("X1"));

                        // The hex string is parsed as base 16, so "80000031" becomes 0x80000031.
                        nativeWallMonitors.Add(new KeyValuePair<string, uint>(monitor.ScreenName, Convert.ToUInt32(nativeString, 16)));
                    }
                    nativeWallsList.Add(nativeWallMonitors);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Logged here and rethrown to Save, whose step-2 catch returns false.
                throw ex;
            }
            return nativeWallsList;
        }
    }
}
