using ChromiumConcept.BusinessLayer;
using ChromiumConcept.BusinessLayer.Models;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Windows.Forms;

namespace ChromiumConcept.Util
{
    /// <summary>
    /// Helpers shared by the main window and the front-end interaction
    /// </summary>
    public static class Utils
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A mirror monitor's DeviceMap value is this flag plus its group number
        /// </summary>
        private const int MirrorFlag = 0x40000000;

        private static Dictionary<int, string> _screensList;
        private static Form _progressForm;

        public static Form MainForm { get; set; }

        /// <summary>
        /// True while the monitor id overlays are shown
        /// </summary>
        public static bool ShowIdSlash { get; set; }

        /// <summary>
        /// The screens by their 1-based position in Screen.AllScreens, kept until CleanScreensCache
        /// </summary>
        public static Dictionary<int, string> ScreensList
        {
            get
            {
                if (_screensList == null)
                {
                    _screensList = Screen.AllScreens
                        .Select((s, i) => new { Key = i + 1, s.DeviceName })
                        .ToDictionary(s => s.Key, s => s.DeviceName);
                }
                return _screensList;
            }
        }

        public static void CleanScreensCache()
        {
            _screensList = null;
        }

        public static void CloseApp()
        {
            ThreadHelperClass.Run(MainForm, () => MainForm.Close());
        }

        /// <summary>
        /// True shows a small "please wait" window over the main form, false closes it
        /// </summary>
        public static bool ShowProgressForm
        {
            get { return _progressForm != null; }
            set
            {
                ThreadHelperClass.Run(MainForm, () =>
                {
                    if (value && _progressForm == null)
                    {
                        _progressForm = new Form
                        {
                            FormBorderStyle = FormBorderStyle.FixedToolWindow,
                            StartPosition = FormStartPosition.CenterParent,
                            Size = new Size(240, 80),
                            Text = "UsbWall",
                            ControlBox = false
                        };
                        _progressForm.Controls.Add(new Label { Text = "Please wait...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                        _progressForm.Show(MainForm);
                    }
                    else if (!value && _progressForm != null)
                    {
                        _progressForm.Close();
                        _progressForm = null;
                    }
                });
            }
        }

        /// <summary>
        /// Stops, then starts the Windows service; a failure or a time-out throws
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            foreach (var command in new[] { "stop", "start" })
            {
                using (var process = Process.Start(new ProcessStartInfo("net", command + " " + serviceName)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                }))
                {
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        process.Kill();
                        throw new TimeoutException($"net {command} {serviceName} did not finish in time.");
                    }
                    if (process.ExitCode != 0)
                        throw new Exception($"net {command} {serviceName} failed with exit code {process.ExitCode}.");
                }
            }
        }

        /// <summary>
        /// The group of a mirror monitor from the hex form of its DeviceMap value
        /// </summary>
        public static int GetMirrorGroupNumber(string hex)
        {
            return Convert.ToInt32(hex, 16) & ~MirrorFlag;
        }

        /// <summary>
        /// The DeviceMap value of a mirror monitor in the given group
        /// </summary>
        public static int SetMirrorGroupNumberFormat(int group)
        {
            return MirrorFlag | group;
        }

        /// <summary>
        /// The DWORD value as hex digits, or null when the value is absent
        /// </summary>
        public static string DwordToString(RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            return value == null ? null : ((int)Convert.ToInt64(value)).ToString("X");
        }

        /// <summary>
        /// Writes Screens.txt with one line per screen and returns its path
        /// </summary>
        public static string CreateScreensTxtFile(string folder)
        {
            var path = Path.Combine(folder, "Screens.txt");
            File.WriteAllLines(path, ScreensList.Select(s => $"{s.Key}: {s.Value}"));
            return path;
        }

        /// <summary>
        /// Mails the licence request to the licence address with the SMTP settings of the
        /// configuration. The zip is removed once sent and kept for saving by hand otherwise.
        /// </summary>
        public static void SendEmail(CustomerProperties cp, string zipPath, FrontEndInteraction frontEnd)
        {
            try
            {
                using (var message = new MailMessage())
                using (var client = new SmtpClient())
                {
                    message.To.Add(ConfigurationManager.AppSettings["LicenseEmail"]);
                    message.Subject = $"UsbWall license request: {cp.FirstName} {cp.LastName}, {cp.BusinessName}";
                    message.Body = $"{cp.FirstName} {cp.LastName} <{cp.Email}> requests a license for {cp.MonitorsNum} monitors.";
                    message.Attachments.Add(new Attachment(zipPath));
                    client.Send(message);
                }
                File.Delete(zipPath);
                frontEnd.ShowAlertMessage("Your license request was sent.");
            }
            catch (Exception ex)
            {
                log.Error("Sending the license request failed.", ex);
                frontEnd.ShowErrorWithLinkAlert();
            }
        }
    }
}
