/*
 * Tests reading and applying display presets through the front end, and the driver's registry
 * values that RegistryManager writes. A test installs the driver with chosen DeviceMap values,
 * changes the preset read back by Current, and applies it with Apply. It then checks both the
 * preset pushed to the page and the DeviceMap, MDISPLAY and WDISPLAY keys. Some tests call
 * RegistryManager.Save directly to show which stale values and subkeys it removes. Screens are
 * looked up in Utils.ScreensList from index 1, matching the order InstallDriver writes them.
 */
using ChromiumConcept.BusinessLayer.Models;
using ChromiumConcept.DataLayer;
using ChromiumConcept.Util;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Monitor = ChromiumConcept.BusinessLayer.Models.Monitor;

namespace ChromiumConcept.Tests
{
    public class PresetTests : ProgramTest
    {
        private Preset Current()
        {
            return JsonConvert.DeserializeObject<Preset>(FrontEnd.GetCurrentPreset());
        }

        /// <summary>
        /// Applies the preset and returns the one the page is sent after the service restart
        /// </summary>
        private Preset Apply(Preset preset)
        {
            FrontEnd.ApplyPreset(JsonConvert.SerializeObject(preset));
            var script = WaitForScript("window.updatePreset(");
            // The script carries the preset as a JSON string literal, so it is decoded twice. For
            // example, window.updatePreset("{\"_Title\":...}") loses its prefix and closing
            // parenthesis, becomes a string holding the JSON, and that string becomes the Preset.
            var json = JsonConvert.DeserializeObject<string>(script.Substring("window.updatePreset(".Length).TrimEnd(')'));
            return JsonConvert.DeserializeObject<Preset>(json);
        }

        [Fact]
        public void CurrentPresetReadsExtendedAndMirrorMonitors()
        {
            // Two screens: the first, with value 0, is expected as one extended monitor, and the
            // second as a one-monitor mirror group with Id 3.
            InstallDriver(0, 0x40000003);

            var preset = Current();
            var extended = Assert.Single(preset._ExtendedGroup.Monitors);
            Assert.Equal(Utils.ScreensList[1], extended.ScreenName);
            Assert.Equal("0", extended.IdMappingValue);
            Assert.Equal("1", extended.DisplayText);
            var mirror = Assert.Single(preset._MirrorGroups);
            Assert.Equal(3, mirror.Id);
            Assert.Equal("M-D1", Assert.Single(mirror.Monitors).DisplayText);
            Assert.Equal(Utils.ScreensList[2], mirror.Monitors[0].ScreenName);
        }

        [Fact]
        public void ApplyingAMirrorGroupWritesTheDriverAndReadsBack()
        {
            // Both screens start with value 0, so both start as extended monitors, and the test
            // moves them into mirror group 1.
            InstallDriver(0, 1);
            var preset = Current();
            var monitors = preset._ExtendedGroup.Monitors;
            monitors.ForEach(m => { m.GroupId = 1; m.FunctionType = FunctionType.mDisplay; });
            preset._MirrorGroups = new List<Wall> { new Wall { Id = 1, Monitors = monitors } };
            preset._ExtendedGroup.Monitors = new List<Monitor>();

            var pushed = Apply(preset);
            Assert.Equal(new[] { "M-B1", "M-B2" }, pushed._MirrorGroups.SelectMany(g => g.Monitors).Select(m => m.DisplayText));

            var osbase = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OSBASE");
            var deviceMap = osbase.OpenSubKey(@"iDisplay\DeviceMap");
            // Every entry of ScreensList, not only the two moved monitors, is expected to hold the
            // value for mirror group 1.
            Assert.All(Utils.ScreensList.Values, s => Assert.Equal(Utils.SetMirrorGroupNumberFormat(1), deviceMap.GetValue(s)));
            Assert.Equal(1, osbase.OpenSubKey("MDISPLAY").GetValue("ScreenCount"));
            Assert.Equal(1, new RegistryManager().GetRegScreenCount());
            // Overwriting ScreenCount directly shows that GetRegScreenCount reads the current
            // registry value, not a count kept from Save.
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OSBASE\MDISPLAY", true).SetValue("ScreenCount", 12, RegistryValueKind.DWord);
            Assert.Equal(12, new RegistryManager().GetRegScreenCount());

            // Reading the preset again from the registry gives the same group, so the write and
            // the read agree.
            var back = Current();
            Assert.Empty(back._ExtendedGroup.Monitors);
            var group = Assert.Single(back._MirrorGroups);
            Assert.Equal(1, group.Id);
            Assert.Equal(new[] { "M-B1", "M-B2" }, group.Monitors.Select(m => m.DisplayText));
        }

        [Fact]
        public void WallValuesEncodeIdGroupRotationRowAndColumnAndReadBack()
        {
            InstallDriver(0, 1);
            var preset = Current();
            var first = preset._ExtendedGroup.Monitors[0];
            var second = preset._ExtendedGroup.Monitors[1];
            first.GroupId = 0;
            first.FunctionType = FunctionType.wDisplay;
            second.GroupId = 1;
            second.FunctionType = FunctionType.wDisplay;
            second.Row = 1;
            second.Column = 1;
            second.IsRotated = true;
            preset._ExtendedGroup.Monitors = new List<Monitor>();
            preset._MirrorGroups = new List<Wall>();
            // Wall 0 is 1×1 and holds the first monitor at row 0, column 0. Wall 1 is 2×2 and
            // holds the second, rotated, at row 1, column 1.
            preset._VideoWalls = new List<Wall>
            {
                new Wall { Id = 0, Rows = 1, Columns = 1, IsAligned = true, Monitors = new List<Monitor> { first } },
                new Wall { Id = 1, Rows = 2, Columns = 2, IsAligned = true, Monitors = new List<Monitor> { second } }
            };

            var pushed = Apply(preset);
            Assert.Equal(new[] { "W-A1", "W-B4" }, pushed._VideoWalls.SelectMany(w => w.Monitors).Select(m => m.DisplayText));

            var osbase = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OSBASE");
            var deviceMap = osbase.OpenSubKey(@"iDisplay\DeviceMap");
            // "8000", rotation digit, two digits of id (column + row * columns), one of group
            Assert.Equal(unchecked((int)0x80000000), deviceMap.GetValue(Utils.ScreensList[1]));
            // Worked value: the id is column 1 + row 1 × 2 columns = 3, written as 03, rotation
            // digit 2 and group 1, which gives 0x80002031. The first monitor has id 0, group 0 and
            // no rotation, which gives 0x80000000.
            Assert.Equal(unchecked((int)0x80002031), deviceMap.GetValue(Utils.ScreensList[2]));
            Assert.Equal(2, osbase.OpenSubKey("WDISPLAY").GetValue("WallCount"));
            // WallDisplayCol of Wall1 is that wall's Columns, 2.
            Assert.Equal(2, osbase.OpenSubKey(@"WDISPLAY\Wall1").GetValue("WallDisplayCol"));

            var back = Current();
            Assert.Equal(2, back._VideoWalls.Count);
            Assert.Equal("0", Assert.Single(back._VideoWalls[0].Monitors).Id);
            var read = Assert.Single(back._VideoWalls[1].Monitors);
            // The read-back monitor recovers id 3, group 1, the rotation, row 1 and column 1 from
            // the single DeviceMap value.
            Assert.Equal(new object[] { "3", 1, true, 1, 1, "W-B4" },
                new object[] { read.Id, read.GroupId, read.IsRotated, read.Row, read.Column, read.DisplayText });
            Assert.Equal(2, back._VideoWalls[1].Rows);
        }

        [Fact]
        public void SaveRemovesStaleValuesAndMonitorSubkeys()
        {
            using (var deviceMap = InstallDriver(0, 1))
            {
                // Adds a value for a screen not in the saved list, and a subkey under a screen, to
                // see whether Save removes them.
                deviceMap.SetValue("Unplugged", 7);
                deviceMap.CreateSubKey(Utils.ScreensList[2]).SetValue("OriginX", 10);
            }
            using (var wDisplay = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OSBASE\WDISPLAY"))
            {
                wDisplay.SetValue("WallCount", 1);
                wDisplay.CreateSubKey("Wall0").Close();
            }

            var reg = new RegistryManager();
            // Saves only the first screen as an extended monitor, with null for the other two
            // collections.
            Assert.True(reg.Save(new[] { new Monitor { ScreenName = Utils.ScreensList[1] } }, null, null));
            // Only the saved screen's value is left, set to 0; the stale value, the screen subkey
            // and the Wall0 subkey are all removed, and WallCount drops to 0.
            Assert.Equal(new[] { Utils.ScreensList[1] }, reg.DeviceMap.GetValueNames());
            Assert.Equal(0, reg.DeviceMap.GetValue(Utils.ScreensList[1]));
            Assert.Empty(reg.DeviceMap.GetSubKeyNames());
            var wDisplayAfter = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OSBASE\WDISPLAY");
            Assert.Empty(wDisplayAfter.GetSubKeyNames());
            Assert.Equal(0, wDisplayAfter.GetValue("WallCount"));
        }

        [Fact]
        public void SaveKeepsWallNumbersWhenAWallHasNoMonitorList()
        {
            using (var deviceMap = InstallDriver(0, 1))
                deviceMap.CreateSubKey(Utils.ScreensList[1]).SetValue("OriginX", 10);
            var walls = new List<Wall>
            {
                new Wall { Id = 0, Columns = 1, Monitors = null },
                new Wall { Id = 1, Columns = 2, IsAligned = true, Monitors = new List<Monitor> { new Monitor { ScreenName = Utils.ScreensList[2], GroupId = 1 } } }
            };

            var reg = new RegistryManager();
            Assert.True(reg.Save(null, null, walls));
            var wDisplay = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OSBASE\WDISPLAY");
            // Both walls are counted and both get a WallN key with their column count, so the
            // second wall keeps the number 1.
            Assert.Equal(2, wDisplay.GetValue("WallCount"));
            Assert.Equal(1, wDisplay.OpenSubKey("Wall0").GetValue("WallDisplayCol"));
            Assert.Equal(2, wDisplay.OpenSubKey("Wall1").GetValue("WallDisplayCol"));
            // The monitor has no row, column or rotation set, so its id is 00 and its rotation
            // digit 0, and only group 1 remains in 0x80000001.
            Assert.Equal(unchecked((int)0x80000001), reg.DeviceMap.GetValue(Utils.ScreensList[2]));
            // The OriginX subkey created under the first screen is removed, although that screen
            // isn't in any saved wall.
            Assert.Empty(reg.DeviceMap.GetSubKeyNames());
        }

        [Fact]
        public void WallPropertiesOfAMissingWallKeyAreZero()
        {
            InstallDriver(0, 1);
            using (var wDisplay = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OSBASE\WDISPLAY"))
            {
                wDisplay.SetValue("WallCount", 2, RegistryValueKind.DWord);
                wDisplay.CreateSubKey("Wall0").SetValue("WallDisplayCol", 3, RegistryValueKind.DWord);
            }

            // WallCount says 2 but only Wall0 exists, so the missing Wall1 must still yield an
            // entry.
            var walls = new RegistryManager().GetWdisplayProperties();
            Assert.Equal(2, walls.Count);
            Assert.Equal(3, walls[0]["WallDisplayCol"]);
            // The missing wall comes back with all eight properties set to 0, not as an empty
            // dictionary.
            Assert.Equal(8, walls[1].Count);
            Assert.All(walls[1].Values, v => Assert.Equal(0, v));
        }

        [Fact]
        public void IdentifyReportsAMonitorWithNoPosition()
        {
            var preset = new Preset();
            preset._ExtendedGroup.Monitors.Add(new Monitor { ScreenName = Utils.ScreensList[1], IdMappingValue = "0" });
            // "Unplugged" is no real screen, so it has no display position and is the only name
            // reported.
            preset._ExtendedGroup.Monitors.Add(new Monitor { ScreenName = "Unplugged", IdMappingValue = "9" });

            FrontEnd.IdentifyMonitors(JsonConvert.SerializeObject(preset));
            Assert.Equal("window.displaySettingsAlert([\"Unplugged\"])", WaitForScript("window.displaySettingsAlert("));
            // The base class resets ShowIdSlash to false before each test, so this proves that
            // Identify sets it.
            Assert.True(Utils.ShowIdSlash);
        }

        [Fact]
        public void OkAppliesThenClosesTheMainWindow()
        {
            InstallDriver(0, 1);
            var form = new Form();
            form.Show();
            Utils.MainForm = form;
            try
            {
                FrontEnd.Ok(FrontEnd.GetCurrentPreset());
                // Pumps messages for up to 100 × 50 ms, about five seconds, so that a close queued
                // to the form can run on this thread and dispose it.
                for (var i = 0; i < 100 && !form.IsDisposed; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.True(form.IsDisposed);
            }
            finally
            {
                // Clears the shared MainForm so that later tests don't reach the disposed form.
                Utils.MainForm = null;
            }
        }

        [Fact]
        public void DevToolsAreRequestedFromTheBrowser()
        {
            FrontEnd.DevTools();
            Assert.Equal("ShowDevTools()", WaitForScript("ShowDevTools"));
        }

        [Fact]
        public void StoredPresetsComeBackAsStored()
        {
            // Deletes the presets file under the common application data folder, so that stored
            // presets start empty.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bravavan Technologies", "usb-wall-presets", "presets.json"));
            Assert.Empty(JsonConvert.DeserializeObject<List<Preset>>(FrontEnd.GetStoredPresets()));

            var json = JsonConvert.SerializeObject(new[] { new Preset { _Title = "Lobby", _Quality = 75 } });
            FrontEnd.StorePresets(json);
            // The stored JSON is returned unchanged, string for string.
            Assert.Equal(json, FrontEnd.GetStoredPresets());
        }
    }
}
