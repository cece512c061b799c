/*
 * Keeps one JSON file under the app data folder holding {"done":true}, so a finished prompt stays
 * finished for the whole machine. Read and Write catch every error and return false. Apply syncs
 * the file and a settings object both ways: a mark on disk sets Done, and a Done state without a
 * mark writes one.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using pridevio.Models;

namespace pridevio.Services;

/// <summary>
/// A machine-wide mark that the rating prompt is finished, kept in one file under
/// <see cref="AppSettings.AppDataFolder"/>.
/// </summary>
public static class RatePromptMark
{
    private const string DoneProperty = "done";

    public static string FilePath => Path.Combine(AppSettings.AppDataFolder, "rate_prompt.json");

    /// <summary>
    /// True when some build marked the prompt finished. Any failure means "not done", so
    /// a broken file can never silently disable the prompt on a machine.
    /// </summary>
    public static bool Read(string? path = null)
    {
        try
        {
            var file = path ?? FilePath;
            if (!File.Exists(file)) return false;

            // Only an object whose "done" property is the JSON literal true counts. A string
            // "true", the number 1 or a top-level array all read as not done, and invalid JSON
            // does too through the catch.
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(DoneProperty, out var done) &&
                done.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Temp file + move, so a crash mid-write cannot truncate it — and because a
    /// corrupt file reads as "not done", that would re-show a prompt the cashier
    /// already answered.
    /// </summary>
    public static bool Write(string? path = null)
    {
        try
        {
            var file = path ?? FilePath;
            var directory = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var temp = file + ".tmp";
            File.WriteAllText(temp, "{\"done\":true}", new UTF8Encoding(false));
            // Passing true overwrites an existing mark, so repeated writes succeed.
            File.Move(temp, file, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the mark into the state; a finished state without a mark writes it.
    /// True when the state changed.
    /// </summary>
    public static bool Apply(RatePromptSettings state, string? path = null)
    {
        if (Read(path))
        {
            // Returns false when the file and the state already agree, so callers save only on a
            // real change.
            if (state.Done) return false;
            state.Done = true;
            return true;
        }

        // The write result is ignored and false is still returned, since the state did not change.
        // A failed write is tried again on the next Apply while Done stays set.
        if (state.Done) Write(path);
        return false;
    }
}
