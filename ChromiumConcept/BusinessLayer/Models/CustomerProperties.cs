using ChromiumConcept.DataLayer;
using ChromiumConcept.Util;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml.Serialization;

namespace ChromiumConcept.BusinessLayer.Models
{
    /// <summary>
    /// The licence of this machine, kept encrypted in the registry, and the trial start date
    /// </summary>
    public class CustomerProperties
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string RegKeyLicense = @"SOFTWARE\Bravavan Technologies\UsbWall";
        private const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BusinessName { get; set; }
        public string Email { get; set; }
        public string TelNumber { get; set; }
        public int MonitorsNum { get; set; }
        public Constants.LicenseTypes LicenseType { get; set; }
        public string Version { get; set; }
        public string AmazonOrderId { get; set; }
        public List<string> MacAddresses { get; set; } = new List<string>();
        public DateTime? ExpirationData { get; set; }

        private static RegistryKey OpenLicenseKey()
        {
            return Registry.LocalMachine.CreateSubKey(RegKeyLicense);
        }

        /// <summary>
        /// The encrypted trial start; on first use the current date is stored first
        /// </summary>
        public static string RegistryGetStartDate()
        {
            using (var key = OpenLicenseKey())
            {
                var startDate = key.GetValue("StartDate") as string;
                if (startDate == null)
                {
                    startDate = EncDec.Encrypt(SSHUtilities.GetDate().ToString("o", CultureInfo.InvariantCulture), true, EncryptionKey);
                    key.SetValue("StartDate", startDate);
                }
                return startDate;
            }
        }

        /// <summary>
        /// True while no licence is stored
        /// </summary>
        public static bool IsTrial()
        {
            using (var key = OpenLicenseKey())
                return key.GetValue("License") == null;
        }

        /// <summary>
        /// The stored licence, or null when it is absent or unreadable
        /// </summary>
        public static CustomerProperties LoadDecrypted()
        {
            using (var key = OpenLicenseKey())
                return Parse(key.GetValue("License") as string);
        }

        private static CustomerProperties Parse(string encrypted)
        {
            if (encrypted == null)
                return null;
            try
            {
                using (var reader = new StringReader(EncDec.Decrypt(encrypted, true, EncryptionKey)))
                    return (CustomerProperties)new XmlSerializer(typeof(CustomerProperties)).Deserialize(reader);
            }
            catch (Exception ex)
            {
                log.Warn("The licence is unreadable.", ex);
                return null;
            }
        }

        private static string ToEncryptedXml(CustomerProperties cp)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(CustomerProperties)).Serialize(writer, cp);
                return EncDec.Encrypt(writer.ToString(), true, EncryptionKey);
            }
        }

        /// <summary>
        /// Stores an empty licence in place of an unreadable one
        /// </summary>
        public static void InitLicense()
        {
            using (var key = OpenLicenseKey())
                key.SetValue("License", ToEncryptedXml(new CustomerProperties()));
        }

        /// <summary>
        /// In the trial, valid for one month from the start date; otherwise the stored licence must
        /// be readable, name one of this machine's MAC addresses and not have expired.
        /// </summary>
        public static bool IsValid()
        {
            if (IsTrial())
            {
                var startDate = Convert.ToDateTime(EncDec.Decrypt(RegistryGetStartDate(), true, EncryptionKey));
                return SSHUtilities.GetDate() <= startDate.AddMonths(1);
            }

            var cp = LoadDecrypted();
            return cp != null
                && cp.IsForThisMachine()
                && (cp.ExpirationData == null || cp.ExpirationData > SSHUtilities.GetDate());
        }

        /// <summary>
        /// True when the licence names one of this machine's MAC addresses
        /// </summary>
        private bool IsForThisMachine()
        {
            return MacAddresses != null && MacAddresses.Intersect(GetMACAddresses()).Any();
        }

        /// <summary>
        /// The physical addresses of this machine's network adapters
        /// </summary>
        public static List<string> GetMACAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0 && a.Trim('0').Length > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Writes the properties as XML
        /// </summary>
        public void Save(string path)
        {
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(CustomerProperties)).Serialize(stream, this);
        }

        /// <summary>
        /// Stores a licence file issued by the vendor (the encrypted XML of the properties) when it
        /// names one of this machine's MAC addresses, and hands it to the driver when the driver's
        /// key exists.
        /// </summary>
        public static void Activate(string path, ref bool appActivated, ref bool driverActivated)
        {
            appActivated = false;
            driverActivated = false;

            var encrypted = File.ReadAllText(path).Trim();
            var cp = Parse(encrypted);
            if (cp == null || !cp.IsForThisMachine())
            {
                log.WarnFormat("{0} is not a licence for this machine.", path);
                return;
            }

            using (var key = OpenLicenseKey())
                key.SetValue("License", encrypted);
            appActivated = true;

            using (var driverKey = Registry.LocalMachine.OpenSubKey(RegistryManager.RegKeyBase, true))
            {
                if (driverKey != null)
                {
                    driverKey.SetValue("License", encrypted);
                    driverActivated = true;
                }
            }
        }
    }
}
