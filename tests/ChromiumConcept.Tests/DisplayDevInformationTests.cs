/*
 * Checks that DisplayDevInformation takes a monitor's model name and serial from the EDID under
 * its registry instance, including the fallback to plain text descriptors. Each test writes one
 * instance whose Driver value matches the first DeviceID the display API reports, then reads the
 * single monitor found.
 */
using Microsoft.Win32;
using System.Text;
using Xunit;

namespace ChromiumConcept.Tests
{
    public class DisplayDevInformationTests : ProgramTest
    {
        /// <summary>
        /// The first monitor's registry instance, matched by the Driver value to the DeviceID the
        /// display API stand-in reports, with an EDID whose descriptor slots carry the given
        /// tags and texts
        /// </summary>
        private static void InstallMonitor(params (byte Tag, string Text)[] descriptors)
        {
            // Descriptor slots are 18 bytes from offset 54, with the tag at byte 3 and the text at
            // byte 5; for example, slot 1 has its tag at 75 and its text at 77.
            var edid = new byte[128];
            for (var slot = 0; slot < descriptors.Length; slot++)
            {
                edid[54 + slot * 18 + 3] = descriptors[slot].Tag;
                Encoding.ASCII.GetBytes((descriptors[slot].Text + "\n").PadRight(13)).CopyTo(edid, 54 + slot * 18 + 5);
            }
            // Writing the same path again replaces the values, which the second half of
            // EdidFallsBackToTextDescriptors relies on.
            using (var monitor = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\UWM0001\1&0&UID1"))
            {
                monitor.SetValue("Driver", @"{4d36e96e-e325-11ce-bfc1-08002be10318}\0001");
                monitor.SetValue("HardwareID", new[] { @"MONITOR\UWM0001" }, RegistryValueKind.MultiString);
                monitor.CreateSubKey("Device Parameters").SetValue("EDID", edid, RegistryValueKind.Binary);
            }
        }

        private static DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION OnlyMonitor()
        {
            // Assert.Single fails the test unless exactly one monitor is found, and returns that
            // monitor.
            return Assert.Single(new DisplayDevInformation.DisplayDevInformation().AllMonitors);
        }

        [Fact]
        public void ModelNameAndSerialComeFromTheEdidInTheRegistry()
        {
            InstallMonitor((0x10, ""), (0xFF, "SN-42"), (0xFC, "Wall Panel"));

            var monitor = OnlyMonitor();
            Assert.Equal(@"\\.\DISPLAY1\Monitor0", monitor.Device_Name);
            Assert.Equal("UWM0001", monitor.Hardware_ID);
            Assert.Equal("Wall Panel", monitor.Monitor_Model_Name);
            Assert.Equal("SN-42", monitor.Monitor_SerialNr);
        }

        [Fact]
        public void EdidFallsBackToTextDescriptors()
        {
            // With no 0xFF or 0xFC descriptor, the first 0xFE text becomes the model name and the
            // second becomes the serial.
            InstallMonitor((0x10, ""), (0xFE, "Panel 7"), (0xFE, "X100"));
            var monitor = OnlyMonitor();
            Assert.Equal("Panel 7", monitor.Monitor_Model_Name);
            Assert.Equal("X100", monitor.Monitor_SerialNr);

            // A serial in its own descriptor leaves the text descriptors unread.
            InstallMonitor((0xFE, "Panel 7"), (0xFF, "SN-42"));
            monitor = OnlyMonitor();
            Assert.Equal("", monitor.Monitor_Model_Name);
            Assert.Equal("SN-42", monitor.Monitor_SerialNr);
        }
    }
}
