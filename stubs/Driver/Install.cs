/*
 * STAND-IN for the USB display driver and its installer: writes what they and Windows leave in
 * the registry for the screens the X display has (the same list as Screen.AllScreens):
 *   HKLM\SOFTWARE\OSBASE\iDisplay          Quality (90) and DeviceMap, one value per screen named
 *                                           by its DeviceName, valued with its source id n - 1
 *   HKLM\SYSTEM\CurrentControlSet\Enum\DISPLAY\UWMnnnn\1&0&UIDn
 *                                           Driver, HardwareID and Device Parameters\EDID
 * Mirror and wall values the program has written (an applied layout) are kept; a plain extended
 * monitor (a value below 16) gets its source id back, as the driver gives it when it starts. The
 * Driver value matches the DeviceID that the user32 stand-in reports for monitor n.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Windows.Forms;

static class Install
{
    static void Main()
    {
        var screens = Screen.AllScreens;
        using (var iDisplay = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OSBASE\iDisplay"))
        using (var deviceMap = iDisplay.CreateSubKey("DeviceMap"))
        {
            if (iDisplay.GetValue("Quality") == null)
                iDisplay.SetValue("Quality", 90, RegistryValueKind.DWord);
            for (int n = 1; n <= screens.Length; n++)
            {
                var value = deviceMap.GetValue(screens[n - 1].DeviceName);
                if (value == null || (uint)(int)value < 16)
                    deviceMap.SetValue(screens[n - 1].DeviceName, n - 1, RegistryValueKind.DWord);
            }
        }

        for (int n = 1; n <= screens.Length; n++)
        {
            var id = $"UWM{n:D4}";
            using (var monitor = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{id}\1&0&UID{n}"))
            using (var parameters = monitor.CreateSubKey("Device Parameters"))
            {
                monitor.SetValue("Driver", $@"{{4d36e96e-e325-11ce-bfc1-08002be10318}}\{n:D4}");
                monitor.SetValue("HardwareID", new[] { $@"MONITOR\{id}" }, RegistryValueKind.MultiString);
                var bounds = screens[n - 1].Bounds;
                parameters.SetValue("EDID", Edid($"UW {bounds.Width}x{bounds.Height}", $"UW-SN-{n:D4}"), RegistryValueKind.Binary);
            }
            Console.WriteLine($"{screens[n - 1].DeviceName}: source id {n - 1}, monitor {id}");
        }
    }

    /// <summary>
    /// A 128-byte EDID block whose descriptors carry the serial (tag 0xFF) and the model name
    /// (tag 0xFC)
    /// </summary>
    static byte[] Edid(string name, string serial)
    {
        var edid = new byte[128];
        new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 }.CopyTo(edid, 0);
        edid[18] = 1;
        edid[19] = 4;
        Descriptor(edid, 54, 0x10, "");
        Descriptor(edid, 72, 0xFF, serial);
        Descriptor(edid, 90, 0xFC, name);
        Descriptor(edid, 108, 0x10, "");
        int sum = 0;
        for (int i = 0; i < 127; i++)
            sum += edid[i];
        edid[127] = (byte)(256 - sum % 256);
        return edid;
    }

    /// <summary>
    /// A display descriptor: three zero bytes, the tag, a zero byte and 13 bytes of text ended
    /// by a line feed and padded with spaces
    /// </summary>
    static void Descriptor(byte[] edid, int offset, byte tag, string text)
    {
        edid[offset + 3] = tag;
        var bytes = Encoding.ASCII.GetBytes((text + "\n").PadRight(13));
        Array.Copy(bytes, 0, edid, offset + 5, Math.Min(13, bytes.Length));
    }
}
