/*
 * Stores wall presets as JSON in a fixed folder under the machine-wide CommonApplicationData
 * folder: a list of presets in one file and the last used preset in another. Readers return an
 * empty result when the file is missing, and writers create the folder first and overwrite the
 * whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChromiumConcept.BusinessLayer.Models;
using Newtonsoft.Json;

namespace ChromiumConcept.Util
{
    public static class PresetsManager
    {
        /// <summary>
        /// Subfolder name inside the vendor folder under CommonApplicationData.
        /// </summary>
        const string profilesFolder = "usb-wall-presets";
        const string profilesFile = "presets.json";
        const string lastProfileFile = "last-preset.json";

        /// <summary>
        /// Returns an empty list when the file is missing; malformed JSON throws from the
        /// deserializer.
        /// </summary>
        public static List<Preset> ReadPresets()
        {
            string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bravavan Technologies", profilesFolder, profilesFile);

            if (File.Exists(filename))
            {
                return JsonConvert.DeserializeObject<List<Preset>>(File.ReadAllText(filename));
            }
            else
                return new List<Preset>();
        }

        /// <summary>
        /// Returns the file text unparsed, or the JSON empty array "[]" when the file is missing,
        /// matching what ReadPresets would produce.
        /// </summary>
        public static string ReadPresetsAsJson()
        {
            string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Bravavan Technologies", profilesFolder, profilesFile);

            if (File.Exists(filename))
            {
                return File.ReadAllText(filename);
            }
            else
                return "[]";

        }

        /// <summary>
        /// Serializes the whole list and replaces the file, so presets left out of the list are
        /// lost.
        /// </summary>
        public static void WritePresets(List<Preset> profiles)
        {
            string wallPresetsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", profilesFolder);
            if (!Directory.Exists(wallPresetsFolder))
            {
                Directory.CreateDirectory(wallPresetsFolder);
            }

            string filename = Path.Combine(wallPresetsFolder, profilesFile);
            var json = JsonConvert.SerializeObject(profiles);

            File.WriteAllText(filename, json);
        }

        /// <summary>
        /// Writes the given text as-is without checking that it is valid JSON, so a later
        /// ReadPresets may fail on it.
        /// </summary>
        public static void WritePresets(string json)
        {
            string wallPresetsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", profilesFolder);
            if (!Directory.Exists(wallPresetsFolder))
            {
                Directory.CreateDirectory(wallPresetsFolder);
            }

            string filename = Path.Combine(wallPresetsFolder, profilesFile);

            File.WriteAllText(filename, json);
        }

        /// <summary>
        /// Returns null when no last preset has been saved yet, so callers must handle null.
        /// </summary>
        public static Preset ReadLast()
        {
            string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bravavan Technologies", profilesFolder, lastProfileFile);

            if (File.Exists(filename))
                return JsonConvert.DeserializeObject<Preset>(File.ReadAllText(filename));
            else
                return null;
        }

        /// <summary>
        /// Replaces the last-preset file with the given preset; it does not touch the presets list
        /// file.
        /// </summary>
        public static void WriteLast(Preset profile)
        {
            string wallPresetsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", profilesFolder);
            if (!Directory.Exists(wallPresetsFolder))
            {
                Directory.CreateDirectory(wallPresetsFolder);
            }

            string filename = Path.Combine(wallPresetsFolder, lastProfileFile);
            var json = JsonConvert.SerializeObject(profile);

            File.WriteAllText(filename, json);
        }
    }
}
