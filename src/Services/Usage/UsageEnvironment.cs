namespace pridevio.Services.Usage;

/// <summary>
/// Immutable environment snapshot used when turning a telemetry event into a
/// usage action.  Every fact is assembled by the caller up front; nothing inside
/// this record is computed or read from disk.
/// 
/// Every <see langword="string"/> field here is the <b>raw</b> local value
/// (printer driver name, port, file path, user name, …) and may therefore
/// carry a hostname/username/printer-name leak.
/// 
/// <see cref="Fixture"/> is a deterministic, obviously-synthetic example environment
/// (fake user/machine names) used by self-tests in place of a live machine's values.
/// </summary>
public sealed record UsageEnvironment
{
    // Theme that was active when the event landed ("light"|"dark"|null).
    public string? Theme { get; init; }

    // Interface language actually in effect ("ru"|"en").
    public string? Lang { get; init; }

    // x64/x86/arm64.
    public string? Arch { get; init; }

    // Whether autostart is registered.
    public bool? Autostart { get; init; }

    // The diagnostics mode switch.
    public bool Diag { get; init; }

    // Primary-monitor effective scale, percent (100 / 125 / 150 ...).
    public int? Dpi { get; init; }

    // How many monitors exist.
    public int? Monitors { get; init; }

    // The bundled wb-point version.
    public string? WbPointVer { get; init; }

    // Bridge extension version.
    public string? ExtVersion { get; init; }

    // Extension host browser family ("chrome"|"edge"|"brave"|...) when detected.
    public string? ExtBrowser { get; init; }

    // Yandex browser signal resolved to yes/no/unknown.
    public bool? ExtYandex { get; init; }

    // Whether the printer info was actually resolved.
    public bool PrinterInfoKnown { get; init; }

    // The Windows printer driver name.
    public string? PrinterDriver { get; init; }

    // The printer's port string ("USB001"/"FILE:"/…).
    public string? PrinterPort { get; init; }

    // Fast probe state ("printer_ready"/"driver_ready"/"raw_device_ready"/"unknown"/…).
    public string? FastProbe { get; init; }

    // The last browser channel (chrome/edge/brave/…) this app recorded opening.
    public string? LastChannel { get; init; }

    // Whether the selected printer is the Windows default ("same"/"other"/"none"/"unknown").
    public string? WindowsDefaultPrinter { get; init; }

    // The print success/error counters.
    public UsagePrintSnapshot Print { get; init; } = UsagePrintSnapshot.Empty;

    // The directory containing the running executable — a local filesystem path.
    public string? AppFolder { get; init; }

    // Resolved wb-point database path (recorded, not necessarily yet created).
    public string? WbDbPath { get; init; }

    // True while the database path is known but the file is not yet written.
    public bool WbDbPending { get; init; }

    // The Windows user running this process.
    public string? UserName { get; init; }

    // The machine name.
    public string? MachineName { get; init; }

    // Extra caller-supplied literal strings that must be redacted.
    public IReadOnlyList<string> Secrets { get; init; } = Array.Empty<string>();

    // The user profile folder.
    public string? ProfileFolder { get; init; }

    public static UsageEnvironment Fixture { get; } = new()
    {
        Theme = "light",
        Lang = "ru",
        Arch = "x64",
        Autostart = true,
        Diag = false,
        Dpi = 100,
        Monitors = 1,
        WbPointVer = "1.10.1",
        ExtVersion = null,
        ExtBrowser = null,
        ExtYandex = null,
        PrinterInfoKnown = true,
        PrinterDriver = "Test Driver",
        PrinterPort = "USB001",
        FastProbe = "unknown",
        LastChannel = null,
        Print = UsagePrintSnapshot.Empty,
        AppFolder = @"C:\Program Files\Numberries",
        WbDbPath = @"C:\Users\selftest-user\AppData\Roaming\com.example\wb_point_desktop\wb_point_db.sqlite",
        UserName = "selftest-user",
        MachineName = "SELFTEST-PC",
        Secrets = new[] { "TEST-AAAA-BBBB-CCCC", "selftest-device-0123456789" },
        ProfileFolder = @"C:\Users\selftest-user",
    };
}
