/*
 * Keeps one JSON file under the app data folder holding {"state":"…"}, the machine-wide record of
 * how far the one-time printing of the pause codes after an update has got. It is the source of
 * truth; settings.json keeps only a mirror (SettingsService). Read returns null for a missing or
 * broken file, Write goes through a temp file, and Resolve picks the state at startup.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using pridevio.Models;

namespace pridevio.Services;

/// <summary>
/// Системный маркер блока кодов печати: pending — ожидание, pause-done — код паузы напечатан,
/// done — выполнено. Хранится в одном файле в <see cref="AppSettings.AppDataFolder"/>.
/// </summary>
public static class PrintPauseCodesMark
{
    private const string StateProperty = "state";

    public static string FilePath => Path.Combine(AppSettings.AppDataFolder, "print_pause_codes.json");

    /// <summary>
    /// The stored state, or null when there is no mark. Only the three known states count; any
    /// other content reads as no mark.
    /// </summary>
    public static string? Read(string? path = null)
    {
        try
        {
            var file = path ?? FilePath;
            if (!File.Exists(file)) return null;

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(StateProperty, out var state) ||
                state.ValueKind != JsonValueKind.String)
                return null;
            var value = state.GetString();
            return value is "pending" or "pause-done" or "done" ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Temp file + move, so a crash mid-write cannot leave a broken mark. False on any error.
    /// </summary>
    public static bool Write(string state, string? path = null)
    {
        try
        {
            var file = path ?? FilePath;
            var directory = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new Dictionary<string, string> { [StateProperty] = state }),
                new UTF8Encoding(false));
            File.Move(temp, file, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Маркер системы — источник истины. Без маркера: была установка раньше (файл настроек
    /// есть) — это обновление, коды печатаются один раз (зеркало или pending); новая установка —
    /// done, печатать нечего.
    /// </summary>
    public static string Resolve(string? marker, string? persistedMirror, bool hadSettingsFile)
    {
        if (marker != null) return marker;
        if (!hadSettingsFile) return SettingsService.PrintPauseCodesDone;
        return string.Equals(persistedMirror, SettingsService.PrintPauseCodesDone, StringComparison.Ordinal)
            ? SettingsService.PrintPauseCodesDone
            : SettingsService.PrintPauseCodesPending;
    }
}
