/*
 * Each test uses a fresh data folder and builds new SettingsService instances, which makes every
 * check a reload from disk. The tests cover a save and load round trip, recovery from a damaged or
 * missing settings file through its .bak copy, and how the print-pause-codes state is chosen for a
 * new install and for an older settings file.
 */
using System.Text.Json;
using pridevio.Models;
using pridevio.Services;
using Xunit;

namespace pridevio.Tests.Settings;

[Collection(DataFolderCollection.Name)]
public class SettingsServiceTests
{
    [Fact]
    public void Save_ThenLoad_GivesEqualSettings()
    {
        using var scope = new DataFolderScope();
        var first = new SettingsService();
        var s = first.Settings;
        s.SelectedProfile = ProfileType.Ozon;
        s.PrinterSettings.PrinterName = "Label printer";
        s.PrinterSettings.Copies = 2;
        s.HotKeySettings.ReprintLastNumber = new HotKeyInfo { KeyCode = 0x7A, UseCtrl = true };
        s.WbMonitorSettings.DbPath = "/data/wb.db";
        s.RatePrompt.Labels = 7;
        s.MinimizeToTrayOnClose = true;
        first.Save();

        var second = new SettingsService();

        // Loading counts a launch, so the second instance is one higher; LaunchCount and LastUsed
        // are then copied back so the rest compares equal as JSON.
        Assert.Equal(s.LaunchCount + 1, second.Settings.LaunchCount);
        second.Settings.LaunchCount = s.LaunchCount;
        second.Settings.LastUsed = s.LastUsed;
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(second.Settings));
        // Save leaves no .tmp file behind once it is done.
        Assert.False(File.Exists(AppSettings.SettingsFilePath + ".tmp"));
    }

    [Fact]
    public void DamagedOrMissingFile_FallsBackToBak()
    {
        using var scope = new DataFolderScope();
        var service = new SettingsService();
        service.Settings.PrinterSettings.Copies = 3;
        service.Save();
        service.Settings.PrinterSettings.Copies = 5;
        // The second Save keeps the previous file, the one with Copies = 3, as the backup.
        service.Save(); // the copy with 3 becomes settings.json.bak

        // Truncated JSON makes the main file unreadable, so loading takes 3 from the backup
        // instead of defaults.
        File.WriteAllText(AppSettings.SettingsFilePath, "{ \"printerSettings\": ");

        Assert.Equal(3, new SettingsService().Settings.PrinterSettings.Copies);

        File.Delete(AppSettings.SettingsFilePath); // a replace cut short leaves only the backup
        Assert.Equal(3, new SettingsService().Settings.PrinterSettings.Copies);
    }

    [Fact]
    public void PrintPauseCodes_NewInstallDone_UpdatePending_MarkWinsOverMirror()
    {
        // With no settings file at all, the state starts as "done".
        using (new DataFolderScope())
            Assert.Equal("done", new SettingsService().PrintPauseCodesState);

        using (new DataFolderScope())
        {
            // settings.json from a build before the codes existed: no mark, no mirror
            AppSettings.EnsureAppDataFolderExists();
            // An empty object holds neither the mark nor the mirror, so the state is "pending".
            File.WriteAllText(AppSettings.SettingsFilePath, "{}");
            var updated = new SettingsService();
            Assert.Equal("pending", updated.PrintPauseCodesState);

            updated.SetPrintPauseCodesState("pause-done");
            updated.Save();
            // The Settings.PrintPauseCodes mirror stays "pending", yet a new instance reads
            // "pause-done": the value set through SetPrintPauseCodesState is what loading uses.
            Assert.Equal("pending", updated.Settings.PrintPauseCodes);
            Assert.Equal("pause-done", new SettingsService().PrintPauseCodesState);
        }
    }
}
