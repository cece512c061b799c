/*
 * Collects process-wide print statistics and turns them into a report snapshot with scrubbed error
 * text. Success and failure calls update counters and microsecond timing totals with interlocked
 * operations, so any thread can record without locks, while the Seed methods replace those totals
 * wholesale. Snapshot reads every counter once and averages the timings. It passes the latest
 * failure through CleanError, which masks order numbers, QR payloads, long codes and digit runs
 * but keeps Win32 error numbers and hex values intact.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace pridevio.Services.Usage;

public sealed class UsagePrintStats
{
    /// <summary>
    /// Default cap for CleanError; snapshots use the larger SnapshotErrorLength instead.
    /// </summary>
    public const int MaxErrorLength = 200;
    public const int SnapshotErrorLength = 1000;
    /// <summary>
    /// UTC timestamp with a literal T and Z, formatted with the invariant culture in Snapshot.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    /// <summary>
    /// Marker that replaces every removed number, code or payload in cleaned error text.
    /// </summary>
    private const string Cut = "#";

    public static UsagePrintStats Shared { get; } = new UsagePrintStats();

    /// <summary>
    /// Success counts per channel plus the failure count; channels other than tspl and fallback are
    /// counted in _gdi.
    /// </summary>
    private long _tspl, _gdi, _fallback, _failed;
    private Failure? _lastFailure;
    /// <summary>
    /// Each timing pair holds a total in microseconds and the number of labels that contributed to
    /// it, so averages ignore labels printed without a timing.
    /// </summary>
    private long _driverMicros, _driverTimed, _fastMicros, _fastTimed;
    private long _startMicros, _startTimed, _endMicros, _endTimed;

    private static class Patterns
    {
        /// <summary>
        /// Win32 error numbers and hex values are masked before the digit rules run, so they
        /// survive cleaning.
        /// </summary>
        public static readonly Regex Protected = new(
            @"\bWin32 error -?\d{1,10}|\b0x[0-9A-Fa-f]{1,16}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches runs of 16 or more letters, digits, plus or equals signs; only runs containing a
        /// digit are cut.
        /// </summary>
        public static readonly Regex LongCode = new(@"[\p{L}\p{N}+=]{16,}", RegexOptions.CultureInvariant);
        public static readonly Regex DigitRun = new(@"\d{6,}", RegexOptions.CultureInvariant);
    }

    public void RecordSuccess(string channel, double? labelMs = null, double? startMs = null, double? endMs = null)
    {
        // tspl prints only time the whole label; every other channel, fallback included, also
        // feeds the start and end stage totals.
        if (channel == "tspl")
        {
            AddTime(ref _fastMicros, ref _fastTimed, labelMs);
        }
        else
        {
            AddTime(ref _driverMicros, ref _driverTimed, labelMs);
            AddTime(ref _startMicros, ref _startTimed, startMs);
            AddTime(ref _endMicros, ref _endTimed, endMs);
        }

        switch (channel)
        {
            case "tspl":
                Interlocked.Increment(ref _tspl);
                break;
            case "fallback":
                Interlocked.Increment(ref _fallback);
                break;
            default:
                Interlocked.Increment(ref _gdi);
                break;
        }
    }

    private static void AddTime(ref long micros, ref long timed, double? ms)
    {
        // Null values, NaN, negative values and values above int.MaxValue ms are skipped without
        // counting a label, so they never skew the average. Example: 12.3456 ms adds 12346
        // microseconds and one timed label.
        if (ms is not { } value || double.IsNaN(value) || value < 0 || value > int.MaxValue)
        {
            return;
        }

        Interlocked.Add(ref micros, (long)Math.Round(value * 1000));
        Interlocked.Increment(ref timed);
    }

    public void RecordFailure(string? error, string? number, string? rawNumber = null, string? qrPayload = null)
    {
        Interlocked.Increment(ref _failed);
        // The whole failure is published as one immutable record, so a reader never pairs one
        // failure's text with another failure's time.
        Volatile.Write(ref _lastFailure,
            new Failure(error, number, rawNumber, qrPayload, DateTime.UtcNow));
    }

    /// <summary>
    /// Replaces the counters rather than adding to them.
    /// </summary>
    internal void Seed(long tspl, long gdi, long fallback, long failed)
    {
        Interlocked.Exchange(ref _tspl, tspl);
        Interlocked.Exchange(ref _gdi, gdi);
        Interlocked.Exchange(ref _fallback, fallback);
        Interlocked.Exchange(ref _failed, failed);
    }

    internal void SeedTimes(long driverLabels, double driverTotalMs, long fastLabels, double fastTotalMs)
    {
        Interlocked.Exchange(ref _driverTimed, driverLabels);
        Interlocked.Exchange(ref _driverMicros, (long)Math.Round(driverTotalMs * 1000));
        Interlocked.Exchange(ref _fastTimed, fastLabels);
        Interlocked.Exchange(ref _fastMicros, (long)Math.Round(fastTotalMs * 1000));
    }

    /// <summary>
    /// One label count serves both stage totals, so the start and end averages share a divisor.
    /// </summary>
    internal void SeedStageTimes(long labels, double startTotalMs, double endTotalMs)
    {
        Interlocked.Exchange(ref _startTimed, labels);
        Interlocked.Exchange(ref _startMicros, (long)Math.Round(startTotalMs * 1000));
        Interlocked.Exchange(ref _endTimed, labels);
        Interlocked.Exchange(ref _endMicros, (long)Math.Round(endTotalMs * 1000));
    }

    internal void SetLastFailure(string? error, string? number, string? rawNumber, string? qrPayload, DateTime atUtc)
    {
        // SpecifyKind relabels the value as UTC without shifting it.
        Volatile.Write(ref _lastFailure,
            new Failure(error, number, rawNumber, qrPayload, DateTime.SpecifyKind(atUtc, DateTimeKind.Utc)));
    }

    public UsagePrintSnapshot Snapshot()
    {
        // NB: 一回 volatile read でスナップショットを取り、後続の派生値はすべてそれから導く
        //     （途中で RecordFailure が走ってもエラー文と失敗時刻のペアが壊れない）。
        long tspl = Interlocked.Read(ref _tspl);
        long gdi = Interlocked.Read(ref _gdi);
        long fallback = Interlocked.Read(ref _fallback);
        long failed = Interlocked.Read(ref _failed);
        Failure? failure = Volatile.Read(ref _lastFailure);
        // Average returns null when no label was timed.
        int? gdiAvg = Average(Interlocked.Read(ref _driverTimed), Interlocked.Read(ref _driverMicros));
        int? fastAvg = Average(Interlocked.Read(ref _fastTimed), Interlocked.Read(ref _fastMicros));
        int? startAvg = Average(Interlocked.Read(ref _startTimed), Interlocked.Read(ref _startMicros));
        int? endAvg = Average(Interlocked.Read(ref _endTimed), Interlocked.Read(ref _endMicros));
        string? cleanError = null;
        // Any exception while cleaning leaves the cleaned error null instead of failing the
        // snapshot; RawError still carries the unscrubbed text.
        try
        {
            cleanError = failure is null ? null : CleanError(
                failure.Error, failure.Number, failure.RawNumber, failure.QrPayload, SnapshotErrorLength);
        }
        catch
        {
            cleanError = null;
        }

        // The total counts successful prints only; failures are reported separately.
        return new UsagePrintSnapshot(ToInt(tspl + gdi + fallback), ToInt(tspl), ToInt(gdi), ToInt(fallback), ToInt(failed),
            cleanError,
            failure?.AtUtc.ToString(TimeFormat, CultureInfo.InvariantCulture))
        {
            RawError = failure?.Error,
            GdiAvgMs = gdiAvg,
            TsplAvgMs = fastAvg,
            GdiStartAvgMs = startAvg,
            GdiEndAvgMs = endAvg,
        };
    }

    /// <summary>
    /// Example: 4 labels totalling 10,600 microseconds give 2.65 ms, rounded to 3.
    /// </summary>
    private static int? Average(long labels, long micros) =>
        labels > 0 && micros >= 0 ? ToInt((long)Math.Round(micros / 1000.0 / labels)) : null;

    public static string? CleanError(string? error, string? number, string? rawNumber, string? qrPayload, int maxLength = MaxErrorLength)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return null;
        }

        // Private-use characters are stripped first, so the input can never contain or forge a
        // placeholder.
        var text = new string(error.Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.PrivateUse).ToArray());
        const int MaxProtected = 256;
        var placed = new System.Collections.Generic.List<string>(MaxProtected);
        text = Patterns.Protected.Replace(text, match =>
        {
            // Beyond 256 matches the value stays in place unprotected, which keeps placeholder
            // codes within 0xE100 to 0xE1FF.
            if (placed.Count >= MaxProtected)
            {
                return match.Value;
            }
            placed.Add(match.Value);
            return Placeholder(placed.Count - 1);
        });
        // Tokens are tried longest first, case-insensitively and without duplicates. Example: raw
        // number ORD-123456 also yields ORD; replacing ORD-123456 first gives #, whereas replacing
        // ORD first would leave #-123456 for the digit rule to turn into #-#.
        foreach (var token in new[] { rawNumber, number, qrPayload, BeforeDash(rawNumber) }
                     .Select(t => t?.Trim() ?? string.Empty)
                     .Where(t => t.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(t => t.Length))
        {
            // The lookarounds match a token only where it does not touch a letter or digit, so a
            // number inside a longer word is left alone.
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(token) + @"(?![\p{L}\p{N}])", Cut,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        text = Patterns.LongCode.Replace(text, match => match.Value.Any(char.IsDigit) ? Cut : match.Value);
        // Any remaining run of six or more digits is cut; "Win32 error 1234567" survives because
        // it is still a placeholder at this point.
        text = Patterns.DigitRun.Replace(text, Cut);
        // Placeholders are swapped back in the order they were placed.
        for (var index = 0; index < placed.Count; index++)
        {
            text = text.Replace(Placeholder(index), placed[index], StringComparison.Ordinal);
        }
        return UsageSanitizer.CleanOpen(text, maxLength);
    }

    private static string Placeholder(int index) =>
        new(['\uE000', (char)(0xE100 + index), '\uE001']);

    /// <summary>
    /// Returns the part before the first dash, or null when there is no dash or the text starts
    /// with one. Example: "AB12-7" gives "AB12".
    /// </summary>
    private static string? BeforeDash(string? number)
    {
        var text = number?.Trim() ?? string.Empty;
        var dash = text.IndexOf('-');
        return dash > 0 ? text[..dash] : null;
    }

    /// <summary>
    /// Clamps into the range 0 to int.MaxValue, so negatives report 0 and overflowing totals
    /// saturate.
    /// </summary>
    private static int ToInt(long value) => value <= 0 ? 0 : value < int.MaxValue ? (int)value : int.MaxValue;

    private sealed record Failure(string? Error, string? Number, string? RawNumber, string? QrPayload, DateTime AtUtc);
}
