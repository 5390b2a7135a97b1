/*
 * Enumerates display adapters and the monitors attached to them through the Win32
 * EnumDisplayDevices call, then matches each monitor to a registry instance under Enum\DISPLAY
 * whose Driver value equals the tail of the monitor's DeviceID. From that key it reads the
 * hardware ID and the stored EDID bytes, and parses the EDID's four 18-byte descriptor slots for
 * model name and serial text using a small byte-pattern search. All of this runs once inside the
 * DisplayDevInformation constructor, which fills the list exposed by AllMonitors; nothing is
 * refreshed afterwards.
 */
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;

namespace DisplayDevInformation
{
    public class DisplayDevInformation
    {
        /// <summary>
        /// Used only during construction; its own constructor already runs the full enumeration, so
        /// creating it is enough to get the device lists.
        /// </summary>
        private EnumDD DDI;
        /// <summary>
        /// Holds only monitors that matched a registry key, so it can be shorter than the number of
        /// monitors Windows reports.
        /// </summary>
        private System.Collections.Generic.List<MONITOR_INFORMATION> The_Monitors;

        /// <summary>
        /// Returns the live list rather than a copy, so callers who add or remove items change what
        /// later callers see.
        /// </summary>
        public System.Collections.Generic.List<MONITOR_INFORMATION> AllMonitors
        {
            get
            {
                return The_Monitors;
            }
        }

        public DisplayDevInformation()
        {
            // // instantiate the enumDD class
            DDI = new EnumDD();

            // // instantiate the monitors list
            The_Monitors = new System.Collections.Generic.List<MONITOR_INFORMATION>();

            // // now, generate collection of display monitors collection (only the active ones)
            MONITOR_INFORMATION MONIT_info;

            // fills Monitors() array with structure
            foreach (DISPLAY_DEVICE DD in DDI.ActiveMonitors)
            {
                // Each call rescans the whole Enum\DISPLAY tree, so the cost grows with monitors
                // times registry instances.
                MONIT_info = Collect_Information_From_DeviceID(DD);
                // Registry_Key stays null when no Driver value matched, and CompareString treats
                // null like an empty string, so unmatched monitors are left out of the list.
                if (Operators.CompareString(MONIT_info.Registry_Key, "", false) != 0)
                {
                    The_Monitors.Add(MONIT_info);
                }
            }
        }

        /// <summary>
        /// Walks every device group and every instance key under Enum\DISPLAY and fills the result
        /// from the first instance in a group whose Driver value equals the shortened DeviceID; the
        /// result stays default when nothing matches.
        /// </summary>
        private MONITOR_INFORMATION Collect_Information_From_DeviceID(DISPLAY_DEVICE DD)
        {
            // // will contain our output
            MONITOR_INFORMATION output_info = default(MONITOR_INFORMATION);

            // // retrieve all device_ID's in the HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\DISPLAY\
            int K;
            string[] Device_Enum;
            string str;
            string[] Device_Key_Enum;
            Microsoft.Win32.RegistryKey DisplayRegistry;
            Microsoft.VisualBasic.Collection Collect_Info = new Microsoft.VisualBasic.Collection();

            // subkeys_enum
            DisplayRegistry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\DISPLAY");
            Device_Enum = DisplayRegistry.GetSubKeyNames();
            DisplayRegistry.Close();

            // break only leaves the inner loop, so later groups are still scanned and a later
            // match would overwrite the fields already set.
            for (K = 0; K < Device_Enum.Length; K++)
            {
                // // second level subkeys_enum
                DisplayRegistry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\" + Device_Enum[K]);
                Device_Key_Enum = DisplayRegistry.GetSubKeyNames();
                for (int J = 0; J < Device_Key_Enum.Length; J++)
                {
                    // // compare last sub-key, MAYBE
                    // // check, if this is is the same (driver) key (with the same Device_ID)
                    str = Conversions.ToString(Microsoft.Win32.Registry.GetValue(("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\" + Device_Enum[K] + "\\") + Device_Key_Enum[J], "Driver", null));

                    // ReturnOnlyDeviceID keeps only the last two backslash-separated parts of the
                    // DeviceID, which is the form compared against the Driver value.
                    if (Operators.CompareString(ReturnOnlyDeviceID(DD.DeviceID), str, false) == 0)
                    {
                        // // populate structure with obtained values from different sources
                        output_info.Device_ID = str;
                        output_info.Device_Name = DD.DeviceName;
                        output_info.Device_String = DD.DeviceString;
                        output_info.Registry_Key = "SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\" + Device_Enum[K] + "\\" + Device_Key_Enum[J];
                        // HardwareID is read as a multi-string value and only its first entry is
                        // used.
                        output_info.Hardware_ID = ((string[])Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + output_info.Registry_Key, "HardwareID", null))[0];
                        // Keeps the second backslash-separated part, so "A\B\C" becomes "B"; a
                        // value with no backslash makes the index fail.
                        output_info.Hardware_ID = output_info.Hardware_ID.Split('\\')[1];

                        // // obtain EDID array from registry
                        output_info.Device_EDID_Data = (byte[])Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + output_info.Registry_Key + "\\Device Parameters", "EDID", null);
                        // These defaults survive only when no EDID value exists, because
                        // Get_EDID_Info_Strings resets both to empty as soon as it has a byte
                        // array.
                        output_info.Monitor_Model_Name = "<Non-PnP>";
                        output_info.Monitor_SerialNr = "";

                        // // obtains the model name and serial number from the EDID array
                        Get_EDID_Info_Strings(ref output_info.Device_EDID_Data, ref output_info.Monitor_Model_Name, ref output_info.Monitor_SerialNr);
                        break;
                    }
                }
                // Each group key is closed after its instances are checked, even after a match.
                DisplayRegistry.Close();
            }
            return output_info;
        }

        /// <summary>
        /// Walks the string backwards and stops at the second backslash, returning the last two
        /// parts joined by one backslash; for "X\Y\Z" the result is "Y\Z". With one backslash or
        /// none, the whole string comes back unchanged.
        /// </summary>
        private string ReturnOnlyDeviceID(string theFullKey)
        {
            // // works the string only to return the correct device_ID retrieval from the API functions
            string result = "";
            int foundbackslash = 0;
            int i;
            for (i = theFullKey.Length; i >= 1; i--)
            {
                if (Operators.CompareString(Strings.Mid(theFullKey, i, 1), @"\", false) != 0)
                {
                    result = Strings.Mid(theFullKey, i, 1) + result;
                }
                else
                {
                    // The first backslash is kept as the separator; reaching a second one ends the
                    // scan before it is added.
                    if (foundbackslash >= 1)
                    {
                        break;
                    }
                    result = @"\" + result;
                    foundbackslash++;
                }
            }
            return result;
        }

        /// <summary>
        /// Leaves both strings as they are when the EDID array is null. Otherwise it first tries
        /// the dedicated name and serial headers, then falls back to the generic text header in
        /// numbered slots.
        /// </summary>
        private void Get_EDID_Info_Strings(ref byte[] EDID_BYTE_ARRAY, ref string Model_Name, ref string Monitor_Serial_Number)
        {
            // // takes the byte array and decomposes it to retrieve the descriptors declared in the data
            if (EDID_BYTE_ARRAY != null)
            {
                // // iniitalize variables
                Model_Name = "";
                Monitor_Serial_Number = "";
                byte[] Monitor_HDR = { 0, 0, 0, 252, 0 };
                byte[] Serial_HDR = { 0, 0, 0, 255, 0 };
                byte[] Descriptor_HDR = { 0, 0, 0, 254, 0 };

                // // first, search for standard Model Name (0xFC), Serial (0xFF) declared descriptors
                Model_Name = Get_EDID_ASCII_Descriptor(ref EDID_BYTE_ARRAY, ref Monitor_HDR);
                Monitor_Serial_Number = Get_EDID_ASCII_Descriptor(ref EDID_BYTE_ARRAY, ref Serial_HDR);

                // // if not found, then, search through other descriptors (for they could contain requested information as OTHER header)
                if (Operators.CompareString(Model_Name, "", false) == 0 & Operators.CompareString(Monitor_Serial_Number, "", false) == 0)
                {
                    // The fallback runs only when both standard searches came back empty. The
                    // serial loop continues from the slot after the one where the model name was
                    // found, so the two never read the same slot; if the name fills slot 2, the
                    // serial search tries slots 3 and 4.
                    int Finde_Index = 1;
                    // // search through 4 possible locations for some. Overrides Serial info if missing
                    for (; Finde_Index <= 4 & Operators.CompareString(Model_Name, "", false) == 0; Finde_Index++)
                    {
                        Model_Name = Get_EDID_ASCII_Descriptor(ref EDID_BYTE_ARRAY, ref Descriptor_HDR, Finde_Index);
                    }

                    // // search through 4 possible locations. Overrides Model Name if missing
                    for (; Finde_Index <= 4 & Operators.CompareString(Monitor_Serial_Number, "", false) == 0; Finde_Index++)
                    {
                        Monitor_Serial_Number = Get_EDID_ASCII_Descriptor(ref EDID_BYTE_ARRAY, ref Descriptor_HDR, Finde_Index);
                    }
                }
            }
        }

        /// <summary>
        /// With the default index of -1 all four slots are tested and a later match overwrites an
        /// earlier one, so the last matching slot wins; with an index from 1 to 4, only that slot
        /// is tested.
        /// </summary>
        private string Get_EDID_ASCII_Descriptor(ref byte[] EDID_BYTE_ARRAY, ref byte[] Header, int Declare_Descriptor_Index = -1)
        {
            // Start offsets of the four 18-byte descriptor slots, each 18 bytes after the one
            // before.
            int[] Viable_Descriptor_Starts = { 54, 72, 90, 108 };
            // ASCII decoding turns each byte into exactly one character, so the byte offsets used
            // below also index this string.
            string EDID_Data_ASCII = System.Text.Encoding.ASCII.GetString(EDID_BYTE_ARRAY);
            byte[] Lookup_Header = new byte[19];
            string Return_Data = "";

            int L_Index;
            int U_Index;

            if (Declare_Descriptor_Index != -1)
            {
                L_Index = Declare_Descriptor_Index;
                U_Index = Declare_Descriptor_Index;
            }
            else
            {
                L_Index = 1;
                U_Index = 4;
            }            

            // Each pass copies the 18 bytes of one slot into Lookup_Header and looks for the
            // header pattern in them.
            for (int i = L_Index; i <= U_Index; i++)
            {
                // // obtain the header sub-set array within the range (pattern)
                System.Array.Copy(EDID_BYTE_ARRAY, Viable_Descriptor_Starts[i - 1], Lookup_Header, 0, 18);

                // // searches the declared header, within the header array sub-set
                if (SearchArrayForAPatternArray(Lookup_Header, Header) > -1)
                {
                    // // get the text info and also splits it so, no end-of-row characters are included in the information
                    Return_Data = EDID_Data_ASCII.Substring(Viable_Descriptor_Starts[i - 1] + Header.Length, 18 - Header.Length);
                    // Text is read from the byte after the header to the end of the slot: for slot
                    // 2 that is offset 72 + 5 = 77 for 13 characters. Cutting at the first newline
                    // drops the padding that follows it.
                    Return_Data = Return_Data.Split('\n')[0];

                    // // the Return_Data may contain garbage characters after the text string ends
                    // https://stackoverflow.com/questions/23197094/converting-edid-serial-number-bytes-to-string-with-c-sharp-returns-garbage1
                } // end if: contains header
            } // end for: cycle through options (total of 4)
            // Returns an empty string when no slot held the header.
            return Return_Data;
        }

        /// <summary>
        /// Returns the start index of the first match of PatternArray in MainArray, or -1. When the
        /// byte under the scan position is not the pattern's last byte, the scan jumps ahead by
        /// that byte's entry in the shift table.
        /// </summary>
        private int SearchArrayForAPatternArray(byte[] MainArray, byte[] PatternArray)
        {
            // // Boyer-Moore pattern search algorithm
            // https://stackoverflow.com/questions/38628545/search-in-array-of-bytes
            int[] charMap = new int[(255 + 1)];
            int ArrayIndex;
            byte LastPatternArrayChar;
            int i;
            // Bytes that do not occur in the pattern get the full pattern length as their shift.
            for (i = 0; i < charMap.Length; i++)
            {
                charMap[i] = PatternArray.Length;
            }

            // Each pattern byte's shift is its distance from the end; later positions overwrite
            // earlier ones, so for {0,0,0,252,0} byte 252 gets 1 and byte 0 gets 0.
            for (i = 0; i < PatternArray.Length; i++)
            {
                charMap[PatternArray[i]] = PatternArray.Length - i - 1;
            }

            // Scanning starts where the pattern's last byte would sit if the match began at index
            // 0.
            ArrayIndex = PatternArray.Length - 1;
            LastPatternArrayChar = PatternArray[PatternArray.Length - 1];

            while (ArrayIndex < MainArray.Length)
            {
                byte CurrentCheckedChar = MainArray[ArrayIndex];
                // A zero shift only applies to the last pattern byte, and that byte is handled in
                // this branch, so the else branch always moves forward.
                if (MainArray[ArrayIndex] == LastPatternArrayChar)
                {
                    // // matches first array (lowest value entry) with same array as pattern
                    bool FoundMatch = true;
                    // // works inverse, because it's last entry of array is first found (lowest value)
                    // // search through all indexed number to find the entire declared Array pattern
                    for (int Search_Index = PatternArray.Length - 2; Search_Index >= 0; Search_Index--)
                    {
                        // Compares the remaining pattern bytes from right to left against the
                        // bytes just before the scan position.
                        if (MainArray[ArrayIndex - PatternArray.Length + Search_Index + 1] != PatternArray[Search_Index])
                        {
                            FoundMatch = false;
                            break;
                        }
                    }
                    if (FoundMatch)
                    {
                        // Converts the end position of the match back into its start index.
                        return ArrayIndex - PatternArray.Length + 1;
                    }
                    else
                    {
                        // After a partial match the scan moves forward by only one byte.
                        ArrayIndex++;
                    }
                }
                else
                {
                    ArrayIndex += charMap[CurrentCheckedChar];
                }                
            }
            return -1;
        }

        /// <summary>
        /// Implements the EnumDisplayDevices() interface
        /// </summary>
        private class EnumDD
        {
            /// <summary>
            /// Holds every device returned by EnumDisplayDevices, whatever its StateFlags, boxed as
            /// DISPLAY_DEVICE values.
            /// </summary>
            public Microsoft.VisualBasic.Collection ActiveDevices;
            public Microsoft.VisualBasic.Collection ActiveMonitors;

            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumDisplayDevices", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            private static extern bool EnumDisplayDevices(string lpDevice, int iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, int dwFlags);

            /// <summary>
            /// The constructor enumerates at once, so both collections are already filled when it
            /// returns.
            /// </summary>
            public EnumDD()
            {
                ActiveDevices = new Microsoft.VisualBasic.Collection();
                ActiveMonitors = new Microsoft.VisualBasic.Collection();
                EnumDispDevs();
            }

            /// <summary>
            /// The first loop enumerates adapters by passing null as the device name and counting
            /// up the index until the call fails. The second loop passes each adapter's DeviceName
            /// to list the monitors attached to it.
            /// </summary>
            public void EnumDispDevs()
            {
                // // Enumerates all active display devices on all graphic cards in system
                DISPLAY_DEVICE DD;
                bool result;
                int id = 0;

                // get the first graphic card and all its monitors
                do
                {
                    DD = NewDisplayDevice();
                    // A fresh structure is needed for every call so that cb is set and no values
                    // are left over from the previous device.
                    result = EnumDisplayDevices(null, id, ref DD, 0);
                    if (result)
                    {
                        ActiveDevices.Add(DD);
                        id++;
                    }
                } while (result);

                // loop for each graphic card and get all monitor that were found on them
                foreach (DISPLAY_DEVICE Device in ActiveDevices)
                {
                    id = 0;
                    do
                    {
                        DD = NewDisplayDevice();
                        // The index is reset for each adapter because monitor indexes start at
                        // zero per adapter.
                        result = EnumDisplayDevices(Device.DeviceName, id, ref DD, 0);
                        if (result)
                        {
                            ActiveMonitors.Add(DD);
                            id++;
                        }
                    } while (result);
                }
            }

            private DISPLAY_DEVICE NewDisplayDevice()
            {
                // The Win32 call needs cb set to the marshaled size of the structure, and the
                // strings are pre-filled to their fixed buffer sizes.
                DISPLAY_DEVICE NewDevice = new DISPLAY_DEVICE();
                // // pre-allocate strings with space needed
                NewDevice.cb = System.Runtime.InteropServices.Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                NewDevice.DeviceName = new string(' ', 32);
                NewDevice.DeviceString = new string(' ', 128);
                NewDevice.DeviceID = new string(' ', 128);
                NewDevice.DeviceKey = new string(' ', 128);
                return NewDevice;
            }
        }

        /// <summary>
        /// Structure that contains the DISPLAY_DEVICE information
        /// </summary>
        public struct DISPLAY_DEVICE
        {
            /// <summary>
            /// Field order and fixed string sizes follow the Win32 DISPLAY_DEVICE layout the
            /// structure is marshaled into; reordering or resizing them would shift every later
            /// field.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
            public int cb;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
            public int StateFlags;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        /// <summary>
        /// One entry per matched monitor: the registry instance path, the adapter-reported name and
        /// description, the Driver value, the shortened hardware ID, the raw EDID bytes and the
        /// text parsed from them.
        /// </summary>
        public struct MONITOR_INFORMATION
        {
            public string Registry_Key;
            public string Device_Name;
            public string Device_String;
            public string Device_ID;
            public string Hardware_ID;
            public byte[] Device_EDID_Data;
            public string Monitor_Model_Name;
            public string Monitor_SerialNr;
        }
    }
}
