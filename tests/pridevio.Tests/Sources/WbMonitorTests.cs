using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using pridevio.Models;
using pridevio.Services;
using pridevio.Tests.Printing;
using Xunit;

namespace pridevio.Tests.Sources;

/// <summary>
/// The WB pickup app is represented by its database file, made here with the tables and columns
/// WbDatabaseLookup reads, and by a process named like its executable that the test reports as the
/// foreground window. The scanner's keystrokes go into the real WbRawInputScanner the monitor
/// installs, in place of the Windows raw input window.
/// </summary>
[Collection(BridgeCollection.Name)]
public sealed class WbMonitorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pridevio-wb-").FullName;
    private readonly string _db;
    private readonly Process _wbApp;
    private readonly PrintService _print;
    private readonly WbMonitorService _monitor;
    private readonly ConcurrentQueue<string> _detected = new();
    /// <summary>
    /// The original static source is kept so Dispose can restore it; a leftover override would leak
    /// into other tests.
    /// </summary>
    private readonly Func<(IntPtr, int)> _foreground = WbWindowLocator.ForegroundSource;
    /// <summary>
    /// This is null until the monitor creates its scanner when monitoring starts; Scan throws if it
    /// is still null.
    /// </summary>
    private WbRawInputScanner? _scanner;

    public WbMonitorTests()
    {
        // Pause state is static, so resetting here and in Dispose keeps a pause scanned in one
        // test from skipping labels in the next.
        PrintPause.Reset("test");
        _db = Path.Combine(_dir, "wb_point_db.sqlite");
        using (var connection = new SqliteConnection("Data Source=" + _db))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE goods (item_uid TEXT, sticker_code TEXT, shk_code TEXT, scanned_code TEXT, " +
                                  "cell INTEGER, status TEXT, status_updated TEXT, acceptance_ts INTEGER, acceptance_synced INTEGER, is_dbs INTEGER)";
            command.ExecuteNonQuery();
        }
        // Clearing the pools closes the pooled handle the using block left behind, so the file is
        // not held open.
        SqliteConnection.ClearAllPools();

        // A process called like the WB Point executable stands for the running app.
        var exe = Path.Combine(_dir, "WB_PVZ");
        // A Unix host with /bin/sleep is required; File.SetUnixFileMode throws on Windows.
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The argument makes it sleep 120 s, which is long enough to outlive a test; Dispose kills
        // it.
        _wbApp = Process.Start(exe, "120");
        WbWindowLocator.ForegroundSource = () => ((IntPtr)1, _wbApp.Id);
        // NoSource replaces the OS raw-input source; disposing it does nothing.
        WbRawInputScanner.SourceOverride = scanner =>
        {
            _scanner = scanner;
            return new NoSource();
        };

        // Off Windows the real constructor needs the WinUI dispatcher: the harness gives the same fields.
        _print = PrintServiceHarness.Create(profile: ProfileType.Wildberries);
        _monitor = new WbMonitorService(_print) { Settings = new WbMonitorSettings { DbPath = _db } };
        _monitor.NumberDetected += (_, cell) => _detected.Enqueue(cell);
    }

    public void Dispose()
    {
        _monitor.Dispose();
        WbRawInputScanner.SourceOverride = null;
        WbWindowLocator.ForegroundSource = _foreground;
        // Kill can throw if the process has already exited; that is ignored, and the wait is
        // capped at 2 s.
        try { _wbApp.Kill(); _wbApp.WaitForExit(2000); } catch (Exception) { }
        _wbApp.Dispose();
        PrintPause.Reset("test");
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (Exception) { }
    }

    private sealed class NoSource : IDisposable
    {
        public void Dispose() { }
    }

    private void AddAcceptance(string uid, string sticker, int cell)
    {
        // Pooling=False closes the connection at the end of the using block, so no pooled handle
        // stays on the file.
        using var connection = new SqliteConnection("Data Source=" + _db + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // shk_code gets the same value as sticker_code, and acceptance_ts is the current time in
        // Unix milliseconds; scanned_code and is_dbs stay NULL.
        command.CommandText = "INSERT INTO goods (item_uid, sticker_code, shk_code, cell, status, acceptance_ts, acceptance_synced) " +
                              "VALUES ($uid, $sticker, $sticker, $cell, 'GOODS_READY', $ts, 1)";
        command.Parameters.AddWithValue("$uid", uid);
        command.Parameters.AddWithValue("$sticker", sticker);
        command.Parameters.AddWithValue("$cell", cell);
        command.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
    }

    /// <summary>Types the code as a scanner does: keys in quick succession, Shift for capitals, then Enter.</summary>
    private void Scan(string code)
    {
        var scanner = _scanner ?? throw new InvalidOperationException("scanner not installed");
        // Every key comes from one device name, stamped with the current Stopwatch time, so the
        // keys arrive in quick succession.
        void Key(ushort vk, bool down) => scanner.OnKey("kbd-test", vk, down, Stopwatch.GetTimestamp(), 0);
        foreach (var ch in code)
        {
            // Example: 'A' sends Shift down, 0x41 down and up, then Shift up; '*' becomes 0x6A,
            // the numpad multiply key; digits use their own character codes; lowercase letters are
            // upper-cased with no Shift.
            var shift = char.IsAsciiLetterUpper(ch);
            ushort vk = ch == '*' ? (ushort)0x6A : (ushort)char.ToUpperInvariant(ch);
            if (shift) Key(0x10, true);
            Key(vk, true);
            Key(vk, false);
            if (shift) Key(0x10, false);
        }
        // Only the Enter key-down is sent, with no key-up.
        Key(0x0D, true);
    }

    private static bool WaitFor(Func<bool> condition, int ms = 10000)
    {
        // This polls every 50 ms and returns false once the deadline passes, 10 s by default.
        var until = Environment.TickCount64 + ms;
        while (!condition())
        {
            if (Environment.TickCount64 > until) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    [Fact]
    public void FreshAcceptanceScan_PrintsItsCell_RepeatWithinDuplicateGuard_DoesNot()
    {
        AddAcceptance("uid-1", "123456789", 42);
        _monitor.StartMonitoring();
        // The "rawinput" mode shows the monitor took the scanner path that the override captured.
        Assert.Equal("rawinput", _monitor.ActiveMode);

        Scan("123456789");
        // The same code is scanned again at once, inside the duplicate guard.
        Scan("123456789");

        Assert.True(WaitFor(() => OzonBridgeTests.Printed(_print).Length >= 1), "no label printed");
        // The pause gives a second print time to appear if the guard failed; exactly one cell and
        // one label are expected.
        Thread.Sleep(1500);
        Assert.Equal(new[] { "42" }, _detected.ToArray());
        Assert.Equal(new[] { "42" }, OzonBridgeTests.Printed(_print));
    }

    [Fact]
    public void ScannedPauseCode_SkipsFreshAcceptance_StartCode_ResumesPrinting()
    {
        _monitor.StartMonitoring();

        Scan("*NBPAUSE");
        // IsPaused is checked with no wait, so the pause code must take effect before Scan
        // returns.
        Assert.True(PrintPause.IsPaused);
        AddAcceptance("uid-2", "223456789", 17);
        Scan("223456789");
        // The count is exactly 1 because the constructor reset the pause state.
        Assert.True(WaitFor(() => PrintPause.SkippedCount == 1), "paused label not skipped");

        Scan("*NBSTART");
        Assert.False(PrintPause.IsPaused);
        AddAcceptance("uid-3", "323456789", 18);
        Scan("323456789");

        Assert.True(WaitFor(() => OzonBridgeTests.Printed(_print).Length >= 1), "no label printed after start");
        Thread.Sleep(300);
        Assert.Equal(new[] { "18" }, OzonBridgeTests.Printed(_print));
        // Cell 17 is missing from the detected list too, so a scan made while paused raises no
        // NumberDetected.
        Assert.Equal(new[] { "18" }, _detected.ToArray());
    }

    [Fact]
    public void PauseCodes_AreRecognisedWithoutStarsInAnyCaseAndInTheRussianLayout()
    {
        // The last out value names the rule that matched: "exact", "case" or "layout".
        Assert.True(PrintPauseCodes.TryParse("*NBPAUSE", out var pause, out var how) && pause && how == "exact");
        Assert.True(PrintPauseCodes.TryParse("nbstart", out pause, out how) && !pause && how == "case");
        // "NBPAUSE" typed on a Russian keyboard layout
        Assert.True(PrintPauseCodes.TryParse("*ТИЗФГЫУ*", out pause, out how) && pause && how == "layout");
        Assert.False(PrintPauseCodes.TryParse("123456789", out _, out _));
    }

    [Fact]
    public void Lookup_SkipsReadsWhileWbPointWritesInRollbackMode()
    {
        AddAcceptance("uid-4", "423456789", 5);
        using var lookup = new WbDatabaseLookup(_db);
        // A new database file with no WAL setting reports the rollback journal mode.
        Assert.Equal(WbJournalMode.Rollback, lookup.DetectJournalMode());

        Assert.Equal(5, lookup.FindByCode("423456789", null, false, out var skipped)?.Cell);
        Assert.False(skipped);

        // A -journal file beside the database makes the lookup return null, set skipped and count
        // one deferred read.
        File.WriteAllText(_db + "-journal", "hot journal");
        Assert.Null(lookup.FindByCode("423456789", null, false, out skipped));
        Assert.True(skipped);
        Assert.Equal(1, lookup.ReadStats.Deferred);
        File.Delete(_db + "-journal");
    }

    [Fact]
    public void ClassifyScan_TellsStickersDbsCodesAndServiceCodesApart()
    {
        Assert.Equal(WbScanKind.WbSticker, WbDatabaseLookup.ClassifyScan("*AB123456", out var text, out var number, out var from));
        Assert.Equal(("AB123456", (long?)null, "star"), (text, number, from));
        Assert.Equal(WbScanKind.WbSticker, WbDatabaseLookup.ClassifyScan("123456789", out _, out number, out _));
        Assert.Equal(123456789L, number);
        // Fourteen digits classify as Dbs, while nine digits are a sticker with a parsed number.
        Assert.Equal(WbScanKind.Dbs, WbDatabaseLookup.ClassifyScan("12345678901234", out _, out _, out _));
        Assert.Equal(WbScanKind.PrintPause, WbDatabaseLookup.ClassifyScan("*NBSTART", out _, out _, out _));
        Assert.Equal(WbScanKind.ClientQr, WbDatabaseLookup.ClassifyScan("https://example.invalid/q/abc", out _, out _, out _));
        Assert.Equal(WbScanKind.Other, WbDatabaseLookup.ClassifyScan("hello", out _, out _, out _));
    }
}
