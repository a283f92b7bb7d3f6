/*
 * Stores a list of connection entries (id, URL, login name) in a file in the working directory. It
 * uses the same layers as the log file: a length-prefixed string holding Base64 of the UTF-16
 * bytes of the list's XML. LoadSettings returns an empty list when the file is absent. Unlike
 * Log.LoadLog, it does not catch errors, so a damaged file's exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GARRETRA.RemoteSign.Utils.Settings
{
    public static class ConnectionSettings
    {
        private static string DataFile
        {
            get
            {
                return "connections.bin";
            }
        }
        public static List<ConnectionItem> LoadSettings()
        {
            List<ConnectionItem> Connections = new List<ConnectionItem>();
            if (System.IO.File.Exists(DataFile))
            {
                // Opened read-only with FileShare.Read, so other readers may have the file open at
                // the same time.
                using (System.IO.Stream stream = new System.IO.FileStream(DataFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
                    {
                        // An empty stored string gives null instead of a list, through
                        // Serialization.Deserialize.
                        Connections = Serialization.Deserialize<List<ConnectionItem>>(Encoding.Unicode.GetString(System.Convert.FromBase64String(reader.ReadString())));

                    }
                }
            }
            return Connections;
        }

        public static void SaveSettings(List<ConnectionItem> Connections)
        {
            // FileMode.Create truncates the file, so the saved list fully replaces the previous
            // one.
            using (System.IO.Stream stream = new System.IO.FileStream(DataFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
                {
                    writer.Write(Convert.ToBase64String(Encoding.Unicode.GetBytes(Serialization.Serialize(Connections))));
                    writer.Flush();
                }
            }
        }

        public class ConnectionItem
        {
            public int Id { get; set; }
            public string URL { get; set; }
            public string LoginName { get; set; }

            /// <summary>
            /// XmlSerializer needs this parameterless constructor. An Id of -1 and null URL and
            /// LoginName mark an entry whose fields have not been set.
            /// </summary>
            public ConnectionItem()
            {
                this.Id = -1;
                this.URL = null;
                this.LoginName = null;
            }
        }
    }
}
