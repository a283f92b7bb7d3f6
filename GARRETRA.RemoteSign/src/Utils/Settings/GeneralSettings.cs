/*
 * Stores general settings in a single file. Saving serializes the settings object to text, encodes
 * it as UTF-16 bytes, converts that to Base64 and writes it as one length-prefixed string; loading
 * reverses these steps.
 */
using System;
using System.IO;
using System.Text;

namespace GARRETRA.RemoteSign.Utils.Settings
{
    public static class GeneralSettings
    {
        /// <summary>
        /// Relative path, so it resolves against the process's current working directory.
        /// </summary>
        static string DataFile => "generalsettings.bin";
        public static GeneralSettingsItem LoadSettings()
        {
            // These defaults are returned unchanged when the file does not exist.
            GeneralSettingsItem rItem = new GeneralSettingsItem();

            if (File.Exists(DataFile))
            {
                using (Stream s = new FileStream(DataFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (BinaryReader br = new BinaryReader(s))
                    {
                        rItem = Serialization.Deserialize<GeneralSettingsItem>(Encoding.Unicode.GetString(Convert.FromBase64String(br.ReadString())));
                    }
                }
            }

            return rItem;
        }
        public static void SaveSettings(GeneralSettingsItem Settings)
        {
            // FileMode.Create truncates any earlier file, so only the latest saved settings
            // remain.
            using (Stream s = new FileStream(DataFile, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter bw = new BinaryWriter(s))
                {
                    bw.Write(Convert.ToBase64String(Encoding.Unicode.GetBytes(Serialization.Serialize(Settings))));
                    bw.Flush();
                }
            }
        }
        public class GeneralSettingsItem
        {
            public bool EnableUpdate { get; set; }
            public int UpdateDays { get; set; }
            /// <summary>
            /// Updates are off with zero days, which are the values used before any file has been
            /// saved.
            /// </summary>
            public GeneralSettingsItem()
            {
                EnableUpdate = false;
                UpdateDays = 0;
            }
        }
    }
}
