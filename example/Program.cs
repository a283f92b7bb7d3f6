using GARRETRA.RemoteSign.Utils;
using GARRETRA.RemoteSign.Utils.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRETRA.RemoteSign.Example
{
    /// <summary>
    /// The libraries' short start: each run takes its input from the command line and prints what each
    /// job returned.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "log" when args.Length >= 4:
                    RunLog(args[1], args[2], args.Skip(3));
                    return 0;
            }
            Console.Error.WriteLine("usage: Example.exe log URL LOGIN MESSAGE...");
            return 2;
        }

        private static void RunLog(string url, string login, IEnumerable<string> messages)
        {
            ConnectionSettings.SaveSettings(new List<ConnectionSettings.ConnectionItem> { new ConnectionSettings.ConnectionItem { Id = 1, URL = url, LoginName = login } });
            GeneralSettings.SaveSettings(new GeneralSettings.GeneralSettingsItem { EnableUpdate = true, UpdateDays = 7 });
            Log.SaveLog(messages.Select(m => new Log.LogItem(m, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))).ToList());

            foreach (ConnectionSettings.ConnectionItem connection in ConnectionSettings.LoadSettings())
                Console.WriteLine($"connection {connection.Id}: {connection.URL} as {connection.LoginName}");
            GeneralSettings.GeneralSettingsItem settings = GeneralSettings.LoadSettings();
            Console.WriteLine($"general settings: EnableUpdate={settings.EnableUpdate}, UpdateDays={settings.UpdateDays}");
            List<Log.LogItem> items = Log.LoadLog();
            foreach (Log.LogItem item in items)
                Console.WriteLine($"log: {item.Date} {item.Message}");

            Log log = new Log();
            log.OnItemExported += (s, e) => Console.WriteLine("exported an item");
            log.OnExportFinished += (s, e) => Console.WriteLine("export finished");
            log.OnErrorOccured += (s, e) => Console.WriteLine("export failed: " + e);
            log.Export(items);
        }
    }
}
