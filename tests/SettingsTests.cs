/*
 * Round-trips ConnectionSettings and GeneralSettings through their save and load methods inside
 * the temporary per-test directory. Each test therefore starts with no settings file.
 */
using GARRETRA.RemoteSign.Utils.Settings;
using System.Collections.Generic;
using Xunit;

namespace GARRETRA.RemoteSign.Tests
{
    public class SettingsTests : WorkingDirectoryTest
    {
        [Fact]
        public void SavedConnectionsLoadBack()
        {
            ConnectionSettings.SaveSettings(new List<ConnectionSettings.ConnectionItem>
            {
                new ConnectionSettings.ConnectionItem { Id = 3, URL = "https://sign.example/api", LoginName = "anna" },
                new ConnectionSettings.ConnectionItem { Id = 7, URL = "https://other.example", LoginName = "béla" }
            });

            // Ids, URLs and login names are compared position by position, so the list must come
            // back in the saved order. The accented login name checks non-ASCII text.
            List<ConnectionSettings.ConnectionItem> loaded = ConnectionSettings.LoadSettings();

            Assert.Equal(new[] { 3, 7 }, loaded.ConvertAll(c => c.Id));
            Assert.Equal(new[] { "https://sign.example/api", "https://other.example" }, loaded.ConvertAll(c => c.URL));
            Assert.Equal(new[] { "anna", "béla" }, loaded.ConvertAll(c => c.LoginName));
        }

        [Fact]
        public void GeneralSettingsLoadBack_DefaultsWithoutFile()
        {
            // With no file present, LoadSettings gives an item with updates off and zero days,
            // rather than null or an exception.
            GeneralSettings.GeneralSettingsItem defaults = GeneralSettings.LoadSettings();
            Assert.False(defaults.EnableUpdate);
            Assert.Equal(0, defaults.UpdateDays);

            // Fourteen days and updates switched on differ from the defaults above, so the reload
            // proves both values came from the file.
            GeneralSettings.SaveSettings(new GeneralSettings.GeneralSettingsItem { EnableUpdate = true, UpdateDays = 14 });
            GeneralSettings.GeneralSettingsItem loaded = GeneralSettings.LoadSettings();

            Assert.True(loaded.EnableUpdate);
            Assert.Equal(14, loaded.UpdateDays);
        }
    }
}
