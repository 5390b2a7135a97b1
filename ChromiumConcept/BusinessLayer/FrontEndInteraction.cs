/*
 * Connects a web page shown in a Chromium browser control to the desktop side. The page calls
 * public methods to read and send license data, activate a license, load and apply display presets
 * and show monitor ID overlays. The class answers with JSON strings, or pushes results back by
 * running window.* functions in the page. A preset applied from the page is written to the
 * registry, a service is restarted, and a background thread rereads screen ids and sends the
 * updated preset back. GetCurrentPreset goes the other way and builds a preset from registry
 * device-map values and driver wall properties. The license zip is written to the temp folder by
 * SendLicense and later moved by OnOKErrorLinkClicked, and static Utils flags such as
 * ShowProgressForm and ShowIdSlash are shared with other code.
 */
using ChromiumConcept.BusinessLayer.Models;
using ChromiumConcept.DataLayer;
using ChromiumConcept.Util;
using CefSharp.WinForms;
using Ionic.Zip;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Enumerations = ChromiumConcept.BusinessLayer.Models.Enumerations;
using Monitor = ChromiumConcept.BusinessLayer.Models.Monitor;

namespace ChromiumConcept.BusinessLayer
{
  public class FrontEndInteraction {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Target of every ExecuteScriptAsync and ShowDevTools call, so it must be set before any
    /// page-facing method runs.
    /// </summary>
    private ChromiumWebBrowser _browser;

    /// <summary>
    /// Optional form; the only use is the refresh thread started in ApplyPreset.
    /// </summary>
    private Index _form;

    public FrontEndInteraction(ChromiumWebBrowser browser, Index form = null) {
      _browser = browser;
      if (form != null) _form = form;
    }

    /// <summary>
    /// Show/Hide license info in the application front-end
    /// </summary>
    Configuration configuration =
      System.Configuration.ConfigurationManager.OpenExeConfiguration(
        ConfigurationUserLevel.None);

    /// <summary>
    /// Reads ShowLicenseLink from the exe configuration opened when the instance is created. A
    /// missing, blank or unparsable value gives true, so the link is hidden only by a value
    /// bool.TryParse reads as false. For example "False" gives false and "no" gives true.
    /// </summary>
    public bool IsLicenseLinkVisible {
      get {
        var setting = configuration.AppSettings.Settings["ShowLicenseLink"];
        if (setting == null ||
          setting.Value == null ||
            string.IsNullOrWhiteSpace(setting.Value))
          return true;
        bool boolValue;
        if (bool.TryParse(setting.Value, out boolValue))
          return boolValue;
        return true;
      }
    }

    public void DevTools() {
      _browser.ShowDevTools();
    }

    public string OnLinkClicked(string href) {
      href = "mailto:" + href;
      string browserName = getBrowserPath();
      if (browserName == string.Empty) {
        browserName = "iexplore";
      }
      Process p = new Process();
      p.StartInfo = new ProcessStartInfo(browserName);
      p.StartInfo.Arguments = href;
      p.Start();
      return href;
    }

    public string OnOKErrorLinkClicked() {
      string selectedPath = "";

      // FolderBrowserDialog needs an STA thread, so it runs on its own thread and Join blocks
      // until it closes. On cancel, selectedPath stays empty, and the zip stays where it is.
      // An empty path tells the page that nothing was saved.
      Thread dialogThread = new Thread(new ThreadStart(() => {
        FolderBrowserDialog fd = new FolderBrowserDialog();
        fd.RootFolder = Environment.SpecialFolder.MyComputer;
        // To allow users to create a folder
        fd.ShowNewFolderButton = true;
        if (fd.ShowDialog() == DialogResult.Cancel) {
          return;
        }
        selectedPath = fd.SelectedPath;
      }));
      dialogThread.SetApartmentState(ApartmentState.STA);
      dialogThread.Start();
      dialogThread.Join();
      if (string.IsNullOrEmpty(selectedPath)) {
        return string.Empty;
      }
      
      // This temp zip name must match the one SendLicense writes; the target is always named
      // usbwall_license.zip inside the chosen folder.
      var zipPath = Path.Combine(Path.GetTempPath(), "eldeLinZip.zip");
      var targetPath = Path.Combine(selectedPath, "usbwall_license.zip");

      // The copy overwrites a file of the same name, and the temp zip is deleted only after the
      // copy succeeds. Any IO error is logged and reported to the page as an empty string.
      try {
        if (File.Exists(zipPath)) {
          File.Copy(zipPath, targetPath, true);
          File.Delete(zipPath);
        }
      } catch (Exception ex) {
        log.Error(ex);
        return string.Empty;
      }
      return targetPath;
    }

    /// <summary>
    /// Valid and trial gives Trial, valid and not trial gives Activated, and not valid gives
    /// Expired. The result is JSON, so it can be placed directly into a script call as a literal.
    /// </summary>
    public string GetLicenseStatus() {
      return JsonConvert.SerializeObject(CustomerProperties.IsValid()
        ? CustomerProperties.IsTrial()
          ? Enumerations.LicenseStatus.Trial
          : Enumerations.LicenseStatus.Activated
        : Enumerations.LicenseStatus.Expired);
    }

    public void UpdateLicenseStatus() {
      var val = GetLicenseStatus();
      // The serialized status is pasted in as the argument of the page function without further
      // quoting.
      _browser.ExecuteScriptAsync("window.updateLicenseStatus(" + val + ")");
    }

    /// <summary>
    /// Shows a JavaScrip alert message on the API page
    /// </summary>
    /// <param name="message"></param>
    public void ShowAlertMessage(string message) {
      // Serializing the message turns it into a quoted, escaped script string literal, so quotes
      // or line breaks in the text stay inside the argument.
      var jsonString = JsonConvert.SerializeObject(message);
      _browser.ExecuteScriptAsync("window.alertFromBackend(" + jsonString + ")");
    }

    public void ShowErrorWithLinkAlert() {
      _browser.ExecuteScriptAsync("window.errorWithLinkAlert()");
    }
    /// <summary>
    /// Gets the license data of the current user
    /// </summary>
    /// <returns>The jsonText license</returns>
    public string GetLicense() {
      // A trial gets a new placeholder with the product version and the Permanent type and no
      // customer data. Otherwise the decrypted stored license is used.
      var cp = !CustomerProperties.IsTrial()
        ? CustomerProperties.LoadDecrypted()
        : new CustomerProperties { Version = Application.ProductVersion, LicenseType = Constants.LicenseTypes.Permanent };

      // When no stored license can be loaded, InitLicense runs first and the load is repeated. The
      // version is then replaced with the running product version.
      if (cp == null)
      {
        CustomerProperties.InitLicense();
        cp = CustomerProperties.LoadDecrypted();
        cp.Version = Application.ProductVersion;
      }

      // Any license type other than Permanent is reported to the page as Yearly.
      return JsonConvert.SerializeObject(new License {
        AmazonOrderId = cp.AmazonOrderId,
        Email = cp.Email,
        FirstName = cp.FirstName,
        LastName = cp.LastName,
        LicenseType = cp.LicenseType == Constants.LicenseTypes.Permanent
          ? LicenseType.Permanent
          : LicenseType.Yearly,
        NumberOfDisplays = cp.MonitorsNum,
        OrganizationName = cp.BusinessName,
        Telephone = cp.TelNumber,
        Version = cp.Version
      });
    }

    /// <summary>
    /// Does the reverse of GetLicense's mapping and adds this machine's MAC addresses. The license
    /// XML and a screens file created by Utils.CreateScreensTxtFile are both written to the temp
    /// folder.
    /// </summary>
    public void SendLicense(string json) {
      var cp = new CustomerProperties();
      var license = JsonConvert.DeserializeObject<License>(json);
      cp.FirstName = license.FirstName;
      cp.LastName = license.LastName;
      cp.BusinessName = license.OrganizationName;
      cp.Email = license.Email;
      cp.TelNumber = license.Telephone;
      cp.MonitorsNum = license.NumberOfDisplays;
      cp.LicenseType = license.LicenseType == LicenseType.Permanent
        ? Constants.LicenseTypes.Permanent
        : Constants.LicenseTypes.Yearly;
      cp.Version = license.Version;
      cp.AmazonOrderId = license.AmazonOrderId;
      cp.MacAddresses = CustomerProperties.GetMACAddresses();

      var tempPath = Path.GetTempPath();
      var licensePath = Path.Combine(tempPath, "License.xml");

      cp.Save(licensePath);

      var screenshotPath = Utils.CreateScreensTxtFile(tempPath);
      var paths = new List<string>() { screenshotPath, licensePath };

      // Both files are added without their folder paths at the zip root. This zip is the one
      // OnOKErrorLinkClicked later moves to a folder the user picks.
      string zipPath = Path.Combine(tempPath, "eldeLinZip.zip");
      using (ZipFile zip = new ZipFile()) {
        zip.AddFiles(paths, false, "");
        zip.Save(zipPath);
      }

      // Utils.SendEmail receives the customer data, the zip path and this instance.
      Utils.SendEmail(cp, zipPath, this);
    }

    public void ActivateLicense() {
      // File dialog for activation files, starting at c:\ and with the *.olic filter selected.
      var fd = new OpenFileDialog {
        InitialDirectory = @"c:\",
        Filter = @"License Activation (*.olic)|*.olic|All files (*.*)|*.*",
        FilterIndex = 1,
        RestoreDirectory = true
      };

      DialogResult dlgResult = DialogResult.Cancel;
      // When called off the main form's thread, the dialog is shown through Invoke on that thread.
      // Invoke waits, so dlgResult is set before it is checked below.
      if (Utils.MainForm.InvokeRequired) {
        Utils.MainForm.Invoke((MethodInvoker)delegate {
          dlgResult = fd.ShowDialog();
        });
      } else {
        dlgResult = fd.ShowDialog();
      }
      

      if (dlgResult == DialogResult.OK) {
        var success1 = false;
        var success2 = false;
        // Activate reports two separate flags. Either one is enough to count as success, and the
        // message box states which of the two did not activate.
        CustomerProperties.Activate(fd.FileName, ref success1, ref success2);
        if (success1 || success2) {
          MessageBox.Show(
            $"UsbWall is {(success1 ? string.Empty : "NOT")} activated!{Environment.NewLine}Eldelin driver is {(success2 ? string.Empty : "NOT")} activated!",
            @"License activation", MessageBoxButtons.OK, MessageBoxIcon.Information);

          // After activation the page status is refreshed and the screen cache is cleared. The
          // current registry layout is then reapplied with saveData false and closeAfterApply
          // false, so nothing is rewritten, but the service restart and the id refresh in
          // finalizeApply still run.
          UpdateLicenseStatus();
          Utils.CleanScreensCache();
          var json = GetCurrentPreset();
          ApplyPreset(json, false, false);
        } else {
          MessageBox.Show(@"Activation failed.");
        }
      }
    }

    public void CurrentLicenseInfo() {
      var cp = CustomerProperties.LoadDecrypted();
      String CILMessage = string.Empty;
      // Trial or missing license: the trial ends one month after the start date stored in the
      // registry. For example, a start of 1 March ends on 1 April; on 20 March diff.Days is 12.
      // The trial message always shows 4 extended monitors.
      if (CustomerProperties.IsTrial() || cp == null) {
        var startDate = Convert.ToDateTime(EncDec.Decrypt(CustomerProperties.RegistryGetStartDate(), true, "ENCRYPTION_KEY_PLACEHOLDER"));
        DateTime currentDate = new DateTime();
        try {
          // If the date lookup throws, currentDate keeps the DateTime default value.
          currentDate = SSHUtilities.GetDate();
        } catch (Exception) {
          // ignored
        }
        startDate = startDate.AddMonths(1);
        if (startDate.CompareTo(currentDate) < 0) {
          CILMessage = "Your license has expired.";
        } else {
          var diff = startDate.Subtract(currentDate);
          CILMessage = string.Format("Free trial license.\nNo. of extended monitors: {0}.\n" +
                                     "You currently have {1} days left before your license expires.", 4,
            diff.Days);
        }
      } else {
        bool isPermanent;
        if (CustomerProperties.IsValid()) {
          // Permanent is shown only for the Permanent type with no expiration date. Any other
          // license shows its short expiration date, or "-" when there is none.
          isPermanent = cp.LicenseType == Constants.LicenseTypes.Permanent && cp.ExpirationData == null;
          CILMessage = string.Format("Licensed to: {0} {1}, {2}.\nNo. of extended monitors: {3}.\nExpiration date: {4}."
            , cp.FirstName, cp.LastName, cp.BusinessName, cp.MonitorsNum, (isPermanent ? "Permanent" : (cp.ExpirationData == null ? "-" : cp.ExpirationData.Value.ToShortDateString())));
        } else {
          // For an invalid license, an expiration date on or before the current date counts as
          // expired. A null expiration date compares false and gives "not valid".
          CILMessage = (cp.ExpirationData <= SSHUtilities.GetDate())
            ? "Your license has expired."
            : "The license is not valid.";
        }
      }
      MessageBox.Show(CILMessage, @"Current License Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Read saved presets and return it as Json string
    /// </summary>
    /// <returns>Preset in Json format</returns>
    public string GetStoredPresets() {
      // Passes the presets straight through as JSON, with no parsing here.
      return PresetsManager.ReadPresetsAsJson();
    }

    /// <summary>
    /// Receive a Json string of the new presets list
    /// </summary>
    /// <param name="json">Json containt the presets list</param>
    public void StorePresets(string json) {
      // Gives the page's JSON unchanged to PresetsManager to store.
      PresetsManager.WritePresets(json);
    }

    /// <summary>
    /// Runs on a background thread after ApplyPreset has restarted the service. It waits
    /// IdUpdateDelay milliseconds (2000 when the setting is missing or not an integer), then reads
    /// the current Windows ids and positions. On the stay-open path it rewrites monitor ids and
    /// labels, sends the preset to the page and hides the progress form. Any exception is logged
    /// and the progress form is hidden as well.
    /// </summary>
    private void finalizeApply(Preset preset, RegistryManager reg, bool closeForm) {
      try {
        int delay;
        if (!int.TryParse(ConfigurationManager.AppSettings["IdUpdateDelay"], out delay))
          delay = 2000;
        Thread.Sleep(delay);

        var monitorsData = Win32ApiHelper.GetPositionsAndWindowsIdsByScreenNumber();
        if (!closeForm) {
          //update the preset with the new id's
          //(screen id's are not correct before activating the eldeLinDriver and
          //  can't be retrieved before closing one of the apps)
          if (preset._ExtendedGroup != null && preset._ExtendedGroup.Monitors != null) {
            foreach (Monitor mon in preset._ExtendedGroup.Monitors) {

              // The device-map value is turned into a decimal string through Int64.
              // GetCurrentPreset uses the same form for IdMappingValue, and it is the key used to
              // look up the positions dictionary.
              var value = reg.DeviceMap.GetValue(mon.ScreenName);
              if (value != null) {
                mon.IdMappingValue = Convert.ToInt64(value).ToString();
              }
              // Id becomes the Utils.ScreensList key whose value matches the screen name.
              // DisplayText becomes the Windows id, but only when the new mapping value is found.
              if (Utils.ScreensList.Any(s => s.Value == mon.ScreenName)) {
                mon.Id = Utils.ScreensList.First(s => s.Value == mon.ScreenName).Key.ToString();
                if (monitorsData.ContainsKey(mon.IdMappingValue)) {
                  mon.DisplayText = monitorsData[mon.IdMappingValue].Item2.ToString();
                }
              }
            }
          }

          //update mirror group screen letter
          if (preset._MirrorGroups != null && preset._MirrorGroups.Any()) {
            IEnumerable<Monitor> monitors = preset._MirrorGroups
              .Where(m => m != null && m.Monitors != null)
              .SelectMany(m => m.Monitors);
            // Holds one counter per mirror group, starting at 1 and counting in the order monitors
            // appear across all groups. For example, the first two monitors of group 2 become M-C1
            // and M-C2. Letters wrap every 26 groups, so group 27 also gives B.
            Dictionary<int, int> mirrorIndexes = new Dictionary<int, int>();
            foreach (Monitor mon in monitors) {
              if (mon.GroupId.HasValue) {
                if (!mirrorIndexes.ContainsKey(mon.GroupId.Value)) {
                  mirrorIndexes[mon.GroupId.Value] = 1;
                }
                mon.DisplayText = String.Format("M-{0}{1}", (char)(65 + mon.GroupId.Value % 26), mirrorIndexes[mon.GroupId.Value]);
                mirrorIndexes[mon.GroupId.Value]++;
              }
            }
          }

          //update video wall screen letter
          if (preset._VideoWalls != null && preset._VideoWalls.Any()) {
            foreach (Monitor mon in preset._VideoWalls
              .Where(v => v != null && v.Monitors != null)
              .SelectMany(v => v.Monitors)) {
              if (mon.GroupId.HasValue) {
                // The wall letter comes from the wall's position in the list, not its Id, and the
                // number is the monitor Id plus one. For example, Id "3" in the first wall gives
                // W-A4. A non-numeric Id throws and ends in the catch below.
                var wallIndex = preset._VideoWalls.FindIndex(x => x.Id == mon.GroupId);
                int monID = Convert.ToInt32(mon.Id);
                mon.DisplayText = String.Format("W-{0}{1}", (char)(65 + wallIndex % 26), monID + 1);
              }
            }
          }
        }

        // With closeForm set, the app closes and nothing is sent back to the page.
        if (closeForm) {
          Utils.CloseApp();
        } else {
          UpdatePreset(preset);
          Utils.ShowProgressForm = false;
        }
      } catch (Exception ex) {
        log.Error("Exception in finalizeApply outside of Invoke.", ex);
        Utils.ShowProgressForm = false;
      }
    }

    /// <summary>
    /// Apply presets on button click
    /// </summary>
    /// <param name="json">Current preset as Json string</param>
    /// <param name="closeAfterApply">Close the form after applying the current presets. Default false</param>
    public void ApplyPreset(string json, bool closeAfterApply = false, bool saveData = true) {
      // Hides the id overlay flag, shows progress, and records the preset as the last one applied.
      // It then writes the registry when saveData is set, restarts the ddmgr service and starts a
      // refresh of the form. The rest of the work is handed to finalizeApply on another thread, so
      // this method returns before the new ids are known.
      try {
        Utils.ShowIdSlash = false;
        Utils.ShowProgressForm = true;
        Preset preset =
          JsonConvert.DeserializeObject<Preset>(json);

        PresetsManager.WriteLast(preset);

        var reg = new RegistryManager();
        if (saveData) {
          reg.Quality = (int)preset._Quality;

          // Writes quality and the extended, mirror and wall monitors. A null extended group or
          // mirror list throws here and ends in the catch, which reports a service problem. A
          // failed save stops before the service restart.
          if (!reg.Save(preset._ExtendedGroup.Monitors,
                    preset._MirrorGroups.Where(m => m.Monitors != null).SelectMany(m => m.Monitors),
                    preset._VideoWalls)) {
            Utils.ShowProgressForm = false;
            MessageBox.Show(@"Failed to update driver settings.", "Error",
                      MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
          }
        }

        Utils.RestartService("ddmgr", 50000);

        new Thread(new ThreadStart(() => ThreadHelperClass.Refresh(_form))).Start();

        // The placeholders are added after the registry save, so they are never written. Each
        // empty list becomes a single empty group with Id 0, as GetCurrentPreset also returns.
        if (preset._MirrorGroups == null || !preset._MirrorGroups.Any()) {
          preset._MirrorGroups = new List<Wall>() { new Wall() { Id = 0, Monitors = new List<Monitor>() } };
        }

        if (preset._VideoWalls == null || !preset._VideoWalls.Any()) {
          preset._VideoWalls = new List<Wall>() { new Wall() { Id = 0, Monitors = new List<Monitor>(), IsAligned = true } };
        }

        // Clears the cached positions so finalizeApply reads the layout left by the restart, not
        // the old one.
        Win32ApiHelper.ResetDisplayPositionsCache();
        new Thread(new ThreadStart(() =>
          finalizeApply(preset, reg, closeAfterApply))).Start();

      } catch (Exception ex) {
        log.Error("Exception in Apply.", ex);
        Utils.ShowProgressForm = false;
        MessageBox.Show($"The service didn't restart properly.\n Please restart your PC to apply your configuration.");
      }
    }

    public void Ok(string json) {
      // Saves and applies the preset, then finalizeApply closes the app after the delay.
      ApplyPreset(json, true);
    }

    public void Cancel() {
      Utils.CloseApp();
    }

    public void ShowDisplaySettingsAlert(List<string> monitors) {
      var jsonString = JsonConvert.SerializeObject(monitors);
      _browser.ExecuteScriptAsync("window.displaySettingsAlert(" + jsonString + ")");
    }

    public void UpdatePreset(Preset preset) {
      // The preset is serialized here and then again in the overload below.
      var jsonString = JsonConvert.SerializeObject(preset);
      UpdatePreset(jsonString);
    }

    public void UpdatePreset(string json) {
      // Serializing the JSON text again makes the argument a string literal, so the page receives
      // a JSON string to parse, not an object.
      _browser.ExecuteScriptAsync("window.updatePreset(" + JsonConvert.SerializeObject(json) + ")");
    }

    /// <summary>
    /// Retrieves the current setting of the display
    /// </summary>
    /// <returns>Returns object in Json format</returns>
    public string GetCurrentPreset() {
      // Each call gets a new GUID. Without a valid license, the preset stays empty with
      // _AutoOpenLicense set and no registry is read.
      Preset preset = new Preset();
      preset._Guid = Guid.NewGuid().ToString();
      preset._ExtendedGroup = new Wall() { Id = 0, Monitors = new List<Monitor>() };
      preset._MirrorGroups = new List<Wall>();
      preset._VideoWalls = new List<Wall>();
      preset._AutoOpenLicense = !CustomerProperties.IsValid();
      if (!preset._AutoOpenLicense) {
        try {
          var reg = new RegistryManager();
          preset._Quality = reg.Quality;
          var regKeyValues = reg.DeviceMap.GetValueNames().ToList();
          var valuesFromDriver = reg.GetWdisplayProperties();
          int count = valuesFromDriver.Count;
          if (count > 0) {
            // Each driver entry becomes one wall whose Id is its index in the list. A missing
            // property key throws and ends in the catch below.
            for (int i = 0; i < count; i++) {
              Dictionary<string, int> wDisplayProperties = valuesFromDriver.ElementAt(i);
              int wallDisplayHeight = wDisplayProperties["WallDisplayHeight"];
              int wallDisplayWidth = wDisplayProperties["WallDisplayWidth"];
              int wallHeight = wDisplayProperties["WallHeight"];
              int wallWidth = wDisplayProperties["WallWidth"];
              int wallDisplayCol = wDisplayProperties["WallDisplayCol"];
              int wallDisplayRow = wDisplayProperties["WallDisplayRow"];
              int bezelWidth = wDisplayProperties["BezelWidth"];
              int bezelHeight = wDisplayProperties["BezelHeight"];

              Wall videoWall = new Wall() {
                BeselCorrectionH = bezelHeight,
                BeselCorrectionW = bezelWidth,
                ResolutionH = wallDisplayHeight,
                ResolutionW = wallDisplayWidth,
                Columns = wallDisplayCol,
                Rows = wallDisplayRow,
                Id = i,
                Monitors = new List<Monitor>(),
                IsAligned = true
              };
              preset._VideoWalls.Add(videoWall);
            }
          }

          string[] regSubKeyNames = reg.DeviceMap.GetSubKeyNames();
          var positionsDictionary = Win32ApiHelper.GetPositionsAndWindowsIdsByScreenNumber();

          var mirrorIndexes = new Dictionary<int, int>();

          // Walks Utils.ScreensList, which pairs a screen number with a screen name. A screen is
          // looked up among the device-map value names by its name, or by its name followed by
          // eight zeros.
          foreach (KeyValuePair<int, string> screen in Utils.ScreensList) {
            string display = screen.Key.ToString();
            int id = screen.Key;
            if (regKeyValues.Contains(screen.Value) || regKeyValues.Contains(screen.Value + "00000000")) {
              int index = regKeyValues.IndexOf(screen.Value);
              if (index == -1) {
                index = regKeyValues.IndexOf(screen.Value + "00000000");
              }
              // The decimal form of the device-map value is the key for the Windows id. When it is
              // found, the label shows that id instead of the screen number.
              string key = Convert.ToInt64(reg.DeviceMap.GetValue(regKeyValues[index])).ToString();
              if (positionsDictionary.ContainsKey(key)) {
                id = positionsDictionary[key].Item2;
                display = id.ToString();
                log.InfoFormat("Windows ID {0} is set for {1}.", display, key);
              } else {
                log.WarnFormat("Windows ID not found for {0}!", key);
              }

              // id now holds the raw device-map value, and its hex digits choose the mode. A
              // single digit, as in 0x5, means an extended monitor. A leading 4 means mirror and a
              // leading 8 means wall. Any other leading digit adds the screen to no group.
              id = (int)Convert.ToInt64(reg.DeviceMap.GetValue(regKeyValues[index]));

              var hex = id.ToString("X");
              if (hex.Length < 2) {
                Monitor normalMonitor = new Monitor(null) {
                  DisplayText = display,
                  Id = screen.Key.ToString(),
                  ScreenName = screen.Value,
                  FunctionType = FunctionType.iDisplay,
                  IdMappingValue = key
                };

                preset._ExtendedGroup.Monitors.Add(normalMonitor);
                continue;
              }

              //mirror mode
              if (hex[0] == '4') {
                // Monitors of one group are numbered in ScreensList order. For example, two
                // screens in group 0 become M-A1 and M-A2.
                int group = Utils.GetMirrorGroupNumber(hex);
                if (!mirrorIndexes.ContainsKey(group)) {
                  mirrorIndexes[group] = 1;
                } else {
                  mirrorIndexes[group]++;
                }
                display = String.Format("M-{0}{1}", (char)(65 + group % 26), mirrorIndexes[group]);

                Monitor mirrorMonitor = new Monitor(null) {
                  DisplayText = display,
                  Id = screen.Key.ToString(),
                  ScreenName = screen.Value,
                  FunctionType = FunctionType.mDisplay,
                  IdMappingValue = key,
                  GroupId = group
                };

                if (!preset._MirrorGroups.Any(g => g.Id == group))
                  preset._MirrorGroups.Add(new Wall() { Id = group });
                preset._MirrorGroups.Single(g => g.Id == group)
                  .Monitors.Add(mirrorMonitor);
              }

              //wal mode
              if (hex[0] == '8') {
                // The last hex digit is the wall index, the two digits before it the monitor
                // index, and a 2 in the fifth character marks rotation. For example, "80002051"
                // gives wall 1, monitor 5 and rotated.
                var grIndex = Convert.ToInt32(hex.Substring(hex.Length - 1), 16);
                var monitorIndex = Convert.ToInt32(hex.Substring(hex.Length - 3, 2), 16);
                var isRotated = hex[4] == '2';
                var wall = preset._VideoWalls.FirstOrDefault(g => g.Id == grIndex);
                if (wall == null) {
                  log.WarnFormat("wDisplay group ({0}) not found for screen index {1}!", grIndex, monitorIndex);
                  continue;
                }

                // With 3 columns, monitor index 5 gives column 5 % 3 = 2 and row ceil(6 / 3) - 1 =
                // 1. A wall with 0 columns leaves both null.
                var col = wall.Columns != 0 ? (int?)(monitorIndex % wall.Columns) : null;
                var row = wall.Columns != 0 ? (int?)((int)Math.Ceiling((double)(monitorIndex + 1) / wall.Columns) - 1) : null;
                display = String.Format("W-{0}{1}", (char)(65 + grIndex % 26), (monitorIndex + 1));
                Monitor wallMonitor = new Monitor(null) {
                  DisplayText = display,
                  Id = monitorIndex.ToString(),
                  ScreenName = screen.Value,
                  FunctionType = FunctionType.wDisplay,
                  IdMappingValue = key,
                  GroupId = grIndex,
                  IsRotated = isRotated,
                  Column = col,
                  Row = row
                };
                // A device-map subkey named after the screen holds a free layout. The presence of
                // OriginX marks the wall as not aligned, and each value is read as hex text and
                // parsed. A value that fails to parse leaves that property unchanged.
                var subkey = regSubKeyNames.SingleOrDefault(k => k == wallMonitor.ScreenName);
                if (subkey != null) {
                  RegistryKey monitorKey = reg.DeviceMap.OpenSubKey(subkey);
                  if (monitorKey == null)
                    throw new Exception("Unable to open subkey " + subkey);
                  if (monitorKey.GetValue("OriginX") != null) {
                    wall.IsAligned = false;
                    int width;
                    if (int.TryParse(Utils.DwordToString(monitorKey, "Width"), NumberStyles.HexNumber, null, out width)) {
                      wallMonitor.Width = width;
                    }
                    int height;
                    if (int.TryParse(Utils.DwordToString(monitorKey, "Height"), NumberStyles.HexNumber, null, out height)) {
                      wallMonitor.Height = height;
                    }
                    int angle;
                    if (int.TryParse(Utils.DwordToString(monitorKey, "Rotation"), NumberStyles.HexNumber, null, out angle)) {
                      wallMonitor.Angle = angle;
                    }
                    int originX;
                    if (int.TryParse(Utils.DwordToString(monitorKey, "OriginX"), NumberStyles.HexNumber, null, out originX)) {
                      wallMonitor.LeftPosition = originX;
                    }
                    int originY;
                    if (int.TryParse(Utils.DwordToString(monitorKey, "OriginY"), NumberStyles.HexNumber, null, out originY)) {
                      wallMonitor.TopPosition = originY;
                    }
                  }
                  monitorKey.Close();
                }
                preset._VideoWalls.Single(g => g.Id == grIndex)
                  .Monitors.Add(wallMonitor);
              }
            } else {
              // Screens with no device-map value are extended monitors without an IdMappingValue,
              // labelled with their ScreensList number.
              Monitor normalMonitor = new Monitor(null) {
                DisplayText = display,
                Id = screen.Key.ToString(),
                ScreenName = screen.Value,
                FunctionType = FunctionType.iDisplay
              };
              preset._ExtendedGroup.Monitors.Add(normalMonitor);
            }
          }

          // The same single empty placeholders as in ApplyPreset, so the page always receives at
          // least one wall and one mirror group.
          if (!preset._VideoWalls.Any()) {
            preset._VideoWalls.Add(new Wall() {
              Id = 0,
              Monitors = new List<Monitor>(),
              IsAligned = true
            });
          }

          if (!preset._MirrorGroups.Any()) {
            preset._MirrorGroups.Add(new Wall() { Id = 0, Monitors = new List<Monitor>() });
          }

          // Mirror groups are created in the order screens are found, so they are sorted by Id
          // here.
          preset._MirrorGroups = preset._MirrorGroups.OrderBy(g => g.Id).ToList();

          // Zoom is not read from the registry. It is copied from the last applied preset to the
          // wall with the same Id.
          var lastPreset = PresetsManager.ReadLast();
          var lastVideoWalls = lastPreset?._VideoWalls;
          if (lastVideoWalls != null && lastVideoWalls.Count > 0) {
            foreach (Wall wall in preset._VideoWalls) {
              var lastWallForId = lastVideoWalls.FirstOrDefault(x => x.Id == wall.Id);
              if (lastWallForId != null) {
                wall.Zoom = lastWallForId.Zoom;
              }
            }
          }
        } catch (Exception ex) {
          // On error the page gets an alert with the message, progress is hidden, and the partly
          // built preset is still returned.
          log.Error($"Error at GetCurrentPreset. Line: {new StackTrace(ex, true).GetFrame(0).GetFileLineNumber()}", ex);
          ShowAlertMessage(ex.Message);
          Utils.ShowProgressForm = false;
        }
      }
      return JsonConvert.SerializeObject(preset);
    }

    /// <summary>
    /// Toggles the ID overlays. When they are turned on, each extended monitor found in the
    /// positions dictionary gets its own thread showing a Splash with its screen name, Windows id
    /// and position. Monitors without a mapping are reported together in one page alert.
    /// </summary>
    public void IdentifyMonitors(string json) {
      var preset = JsonConvert.DeserializeObject<Preset>(json);
      log.InfoFormat("IdentifyMonitors called. Monitors in ExtendedMode: {0}.",
        (preset._ExtendedGroup == null || preset._ExtendedGroup.Monitors == null)
          ? "NONE"
          : string.Join(", ", preset._ExtendedGroup.Monitors.Select(m => m.ScreenName)));

      var positionsDictionary = Win32ApiHelper.GetPositionsAndWindowsIdsByScreenNumber();

      var missingMonitors = new List<string>();
      var listMon = new List<Tuple<string, Thread>>();

      // With no extended monitors, this returns before the toggle, so ShowIdSlash keeps its value.
      if (preset._ExtendedGroup == null ||
        preset._ExtendedGroup.Monitors == null ||
        !preset._ExtendedGroup.Monitors.Any()) {
        return;
      }

      log.InfoFormat("Changing Utils.ShowIdSlash from {0} to {1}.", Utils.ShowIdSlash, !Utils.ShowIdSlash); 

      Utils.ShowIdSlash = !Utils.ShowIdSlash;

      foreach (Monitor mon in preset._ExtendedGroup.Monitors) {
        string scrNum = mon.IdMappingValue;
        if (Utils.ShowIdSlash) {
          if (string.IsNullOrEmpty(scrNum) || !positionsDictionary.ContainsKey(scrNum)) {
            missingMonitors.Add(mon.ScreenName);
          } else {
            // ShowDialog blocks, so each Splash needs its own thread. scrNum and the loop's mon
            // are new for each pass, so every thread sees its own monitor.
            var overlayThread = new Thread(new ThreadStart(() => {
              Splash spl = new Splash(mon.ScreenName, positionsDictionary[scrNum].Item2.ToString(),
                positionsDictionary[scrNum].Item1);
              spl.ShowDialog();
            }));
            listMon.Add(new Tuple<string, Thread>(mon.ScreenName, overlayThread));
          }
        } else {
          Thread.Sleep(100);
        }
      }

      if (Utils.ShowIdSlash) {
        if (missingMonitors.Any()) {
          ShowDisplaySettingsAlert(missingMonitors);
        }

        // The threads are started only after the missing-monitor alert is sent.
        foreach (var mon in listMon) {
          mon.Item2.Start();
        }
      }

    }

    private static string getBrowserPath() {
      string browserPath = string.Empty;
      RegistryKey key = null;
      try {
        //get browser name from HTTP\shell\open\command
        key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
        if (key == null) {
          // When the class-root command key is missing, the per-user http URL association key is
          // read instead.
          key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http", false);
        }

        //trim browser path
        if (key != null) {
          // Reads the key's default value, lowercased with quotes removed. A missing value throws
          // and the catch closes the key and returns an empty string. For example,
          // c:\apps\browser.exe -- %1 becomes c:\apps\browser.exe.
          browserPath = key.GetValue(null).ToString().ToLower().Replace("\"", "");
          if (!browserPath.EndsWith("exe"))
            //get rid of everything after the ".exe"
            browserPath = browserPath.Substring(0, browserPath.LastIndexOf(".exe") + 4);

          key.Close();
        }
      } catch {
        key?.Close();
        // Any registry or parsing failure gives an empty string, which OnLinkClicked replaces with
        // iexplore.
        return string.Empty;
      }
      return browserPath;
    }
  }
}
