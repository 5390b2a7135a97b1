/*
 * Tests the licence checks against the licence registry key: the trial start date, a stored
 * licence, activation from a file, and the encryption both use. The helpers write the trial start
 * and the licence the way the program stores them, encrypted with the tests' key, so each test
 * sets up a case, then reads the outcome through the front-end calls. The status string "1" is
 * reported while the trial runs, and "3" once the licence is refused.
 */
using ChromiumConcept.BusinessLayer.Models;
using ChromiumConcept.Util;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace ChromiumConcept.Tests
{
    public class LicenseTests : ProgramTest
    {
        private const string Key = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Writes the trial start as a round-trip ("o") invariant-culture timestamp, encrypted with
        /// the tests' key, so it can be parsed back exactly on any culture.
        /// </summary>
        private static void SetTrialStart(DateTime start)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CustomerProperties.RegKeyLicense))
                key.SetValue("StartDate", EncDec.Encrypt(start.ToString("o", CultureInfo.InvariantCulture), true, Key));
        }

        /// <summary>
        /// Serialises the licence through its own Save, which writes to a file, then reads that
        /// text back. It encrypts the text the same way as the trial date and deletes the temporary
        /// file, so nothing is left on disk.
        /// </summary>
        private static string Encrypted(CustomerProperties cp)
        {
            var path = Path.GetTempFileName();
            cp.Save(path);
            var text = EncDec.Encrypt(File.ReadAllText(path), true, Key);
            File.Delete(path);
            return text;
        }

        /// <summary>
        /// Stores the text as given: callers pass either an Encrypted result or text that can't be
        /// decrypted.
        /// </summary>
        private static void StoreLicense(string encrypted)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CustomerProperties.RegKeyLicense))
                key.SetValue("License", encrypted);
        }

        /// <summary>
        /// A machine with no licence key is in its trial, and GetLicense still returns a licence
        /// object that has only the permanent type and the product version filled in.
        /// </summary>
        [Fact]
        public void FreshMachineIsInTrialWithAPermanentPlaceholderLicense()
        {
            Assert.Equal("1", FrontEnd.GetLicenseStatus());
            FrontEnd.UpdateLicenseStatus();
            Assert.Equal("window.updateLicenseStatus(1)", WaitForScript("window.updateLicenseStatus("));
            Assert.Equal(CustomerProperties.RegistryGetStartDate(), CustomerProperties.RegistryGetStartDate());

            var license = JsonConvert.DeserializeObject<License>(FrontEnd.GetLicense());
            Assert.Equal(LicenseType.Permanent, license.LicenseType);
            Assert.Equal(Application.ProductVersion, license.Version);
            Assert.Null(license.FirstName);
        }

        [Fact]
        public void TrialLastsOneMonthThenOnlyTheLicenseViewOpens()
        {
            InstallDriver(0, 1);
            // One minute short of a month since the start still counts as trial; one minute past a
            // month below is refused, which pins the boundary to exactly one calendar month.
            SetTrialStart(DateTime.Now.AddMonths(-1).AddMinutes(1));
            Assert.Equal("1", FrontEnd.GetLicenseStatus());

            SetTrialStart(DateTime.Now.AddMonths(-1).AddMinutes(-1));
            Assert.Equal("3", FrontEnd.GetLicenseStatus());
            var preset = JsonConvert.DeserializeObject<Preset>(FrontEnd.GetCurrentPreset());
            // Once refused, the preset asks to open the licence view and lists no extended
            // monitors, although the installed driver has two screens.
            Assert.True(preset._AutoOpenLicense);
            Assert.Empty(preset._ExtendedGroup.Monitors);
        }

        [Fact]
        public void MailLinkOpensTheDefaultBrowser()
        {
            var log = Path.GetTempFileName();
            // The test expects whatever OnLinkClicked starts to write its mailto target into the
            // file named by this variable.
            Environment.SetEnvironmentVariable("IEXPLORE_LOG", log);
            Assert.Equal("mailto:license@localhost", FrontEnd.OnLinkClicked("license@localhost"));
            // Polls up to 50 times at 100 ms, about five seconds, because the launched process
            // writes the log asynchronously.
            for (var i = 0; i < 50 && new FileInfo(log).Length == 0; i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal("mailto:license@localhost", File.ReadAllText(log).Trim());
            File.Delete(log);
        }

        [Fact]
        public void LicenseLinkFollowsTheConfiguration()
        {
            // The tests' configuration sets ShowLicenseLink to false; without it the link shows.
            Assert.False(FrontEnd.IsLicenseLinkVisible);
        }

        [Fact]
        public void StoredLicenseIsRefusedWhenUnreadableForAnotherMachineOrExpired()
        {
            // Three refusals in turn: text that can't be decrypted, a readable licence with a MAC
            // list that doesn't match this machine, and this machine's MACs with an expiry of
            // yesterday.
            StoreLicense("not a licence");
            // An unreadable stored licence still ends the trial, so the status is refusal, not
            // trial.
            Assert.False(CustomerProperties.IsTrial());
            Assert.Null(CustomerProperties.LoadDecrypted());
            Assert.Equal("3", FrontEnd.GetLicenseStatus());
            // GetLicense puts an empty licence in place of the unreadable one.
            Assert.Equal(Application.ProductVersion, JsonConvert.DeserializeObject<License>(FrontEnd.GetLicense()).Version);
            // GetLicense has replaced the stored value, so it now decrypts, but the replacement is
            // still refused.
            Assert.NotNull(CustomerProperties.LoadDecrypted());
            Assert.Equal("3", FrontEnd.GetLicenseStatus());

            StoreLicense(Encrypted(new CustomerProperties { MacAddresses = new List<string> { "0A0B0C0D0E0F" } }));
            // The licence decrypts and keeps its MAC, so the refusal that follows comes from the
            // MAC check and not from decryption.
            Assert.Equal("0A0B0C0D0E0F", CustomerProperties.LoadDecrypted().MacAddresses[0]);
            Assert.Equal("3", FrontEnd.GetLicenseStatus());

            StoreLicense(Encrypted(new CustomerProperties
            {
                MacAddresses = CustomerProperties.GetMACAddresses(),
                ExpirationData = DateTime.Now.AddDays(-1)
            }));
            Assert.Equal("3", FrontEnd.GetLicenseStatus());
        }

        [Fact]
        public void ActivationRefusesFilesThatAreNotALicenceForThisMachine()
        {
            // The key must exist for the OpenSubKey below to return a key whose License value can
            // be checked, rather than null.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OSBASE").Close();
            var path = Path.Combine(Path.GetTempPath(), "test.olic");
            // Tries plain text first, then a correctly encrypted licence bound to a MAC list that
            // doesn't match this machine.
            foreach (var content in new[] { "plain text", Encrypted(new CustomerProperties { MacAddresses = new List<string> { "0A0B0C0D0E0F" } }) })
            {
                File.WriteAllText(path, content);
                // Both flags start true, so the asserts prove Activate clears them rather than
                // leaving them untouched.
                bool appActivated = true, driverActivated = true;
                CustomerProperties.Activate(path, ref appActivated, ref driverActivated);
                Assert.False(appActivated);
                Assert.False(driverActivated);
                Assert.True(CustomerProperties.IsTrial());
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OSBASE").GetValue("License"));
            }
            File.Delete(path);
        }

        [Fact]
        public void EncDecRoundTripsAndRejectsUnreadableText()
        {
            var encrypted = EncDec.Encrypt("Licensed to: Ann Lee", true, Key);
            Assert.NotEqual("Licensed to: Ann Lee", encrypted);
            Assert.Equal("Licensed to: Ann Lee", EncDec.Decrypt(encrypted, true, Key));
            // The false flag is used with a 16-character key and still round-trips.
            Assert.Equal("plain key", EncDec.Decrypt(EncDec.Encrypt("plain key", false, "0123456789abcdef"), false, "0123456789abcdef"));

            // Text that isn't Base64 fails with FormatException before any decryption; a wrong key
            // fails inside decryption with CryptographicException.
            Assert.Throws<FormatException>(() => EncDec.Decrypt("not base64!", true, Key));
            Assert.Throws<CryptographicException>(() => EncDec.Decrypt(encrypted, true, "another key"));
        }
    }
}
