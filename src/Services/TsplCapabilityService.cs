/*
 * Decides whether a printer should use the fast thermal-label path and caches that verdict per
 * printer for ten minutes. Callers go through GetCachedOrProbe or its async wrapper, which return
 * a fresh cache hit or run ProbeCore and store its result, while TryGetCached reads the cache
 * without probing. MarkSupported records success seen during real printing, Invalidate drops a
 * cached entry, and LastResultFor reports the latest verdict as a short code. Both dictionaries
 * key on the trimmed printer name and ignore case.
 */
using System.Collections.Concurrent;
using System.Text;

namespace pridevio.Services;

public sealed class TsplCapabilityService
{
    /// <summary>
    /// Holds one entry per printer, not per size: a lookup with another label size misses, and the
    /// new probe overwrites the entry, so alternating between two sizes probes every time.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedProbeResult> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps the latest verdict with no expiry, and Invalidate does not clear it, so LastResultFor
    /// still reports a printer after its cache entry is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, TsplSupportLevel> _lastResults =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Example: a result stored at 12:00 UTC is served until 12:10 UTC, and the next call after
    /// that probes again.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    private static readonly string[] TsplPrinterHints =
    {
        "tspl", "tsc", "xprinter", "gprinter", "argox", "godex",
        "bixolon", "postek", "citizen", "intermec", "sato",
        "rongta", "rp4", "rp58", "rp80", "rp325", "rp410",
        "poscenter", "pos center", "pc-58", "pc-365", "pc-80",
        "pc365", "atol", "mertech", "datamax", "honeywell",
        "printronix", "mprint",
    };

    private static readonly string[] ZplPrinterHints =
    {
        "zebra", "zdesigner", "gk420", "gx420", "gx430",
        "zd220", "zd230", "zd410", "zd420", "zd421", "zd500", "zd510", "zd620",
        "zt230", "zt410", "zt411", "zt510", "zt610",
        "lp2844", "lp2824",
    };

    private static readonly string[] GenericThermalHints = { "label", "thermal" };

    public TsplProbeResult GetCachedOrProbe(
        string printerName,
        int labelWidthMm,
        int labelHeightMm,
        bool forceRefresh = false)
    {
        // Trimming matches the key form used by every other method, so " Printer1 " and "printer1"
        // share one entry.
        var normalized = printerName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // An empty name is answered without probing and is neither cached nor recorded in
            // _lastResults.
            return new TsplProbeResult(
                string.Empty,
                TsplSupportLevel.Unknown,
                DateTime.Now,
                null,
                "Printer name is empty.");
        }

        // A hit needs all of these: no forced refresh, an unexpired entry, and the same width and
        // height that the entry was probed with.
        if (!forceRefresh && _cache.TryGetValue(normalized, out var cached) &&
            cached.ExpiresAtUtc > DateTime.UtcNow &&
            cached.LabelWidthMm == labelWidthMm &&
            cached.LabelHeightMm == labelHeightMm)
        {
            return cached.Result;
        }

        // Concurrent callers for the same printer can both miss and both probe, and the later
        // write to each dictionary wins.
        var result = ProbeCore(normalized, labelWidthMm, labelHeightMm);
        _cache[normalized] = new CachedProbeResult(
            result,
            DateTime.UtcNow.Add(CacheTtl),
            labelWidthMm,
            labelHeightMm);
        _lastResults[normalized] = result.SupportLevel;
        return result;
    }

    public TsplProbeResult? TryGetCached(string printerName, int labelWidthMm, int labelHeightMm)
    {
        var normalized = printerName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        if (_cache.TryGetValue(normalized, out var cached) &&
            cached.ExpiresAtUtc > DateTime.UtcNow &&
            cached.LabelWidthMm == labelWidthMm &&
            cached.LabelHeightMm == labelHeightMm)
        {
            return cached.Result;
        }

        return null;
    }

    public Task<TsplProbeResult> GetCachedOrProbeAsync(
        string printerName,
        int labelWidthMm,
        int labelHeightMm,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // The token only prevents the work if it is cancelled before the task starts; once
        // running, the probe, including its spooler write, runs to completion.
        return Task.Run(
            () => GetCachedOrProbe(printerName, labelWidthMm, labelHeightMm, forceRefresh),
            cancellationToken);
    }

    public void Invalidate(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return;
        }

        // Only the probe cache entry is removed, and the verdict in _lastResults stays.
        _cache.TryRemove(printerName.Trim(), out _);
    }

    public void MarkSupported(string printerName, int labelWidthMm, int labelHeightMm, string? details = null)
    {
        var normalized = printerName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // Records success without sending anything, with a fresh ten-minute expiry tied to the
        // given label size.
        var result = new TsplProbeResult(
            normalized,
            TsplSupportLevel.Supported,
            DateTime.Now,
            details ?? "Printer accepted accelerated print path.",
            null);

        _cache[normalized] = new CachedProbeResult(
            result,
            DateTime.UtcNow.Add(CacheTtl),
            labelWidthMm,
            labelHeightMm);
        _lastResults[normalized] = TsplSupportLevel.Supported;
    }

    public string LastResultFor(string printerName)
    {
        var normalized = printerName?.Trim() ?? string.Empty;
        // A never-probed or empty name gives "unknown", and so does a stored Unknown level.
        if (normalized.Length == 0 || !_lastResults.TryGetValue(normalized, out var result))
        {
            return "unknown";
        }

        return result switch
        {
            TsplSupportLevel.Supported => "ok",
            TsplSupportLevel.Unsupported => "no",
            _ => "unknown",
        };
    }

    private static TsplProbeResult ProbeCore(
        string printerName,
        int labelWidthMm,
        int labelHeightMm)
    {
        // Checks run cheapest first: the platform, a name containing pdf, then known ZPL model
        // names, and only then a write to the printer.
        if (!OperatingSystem.IsWindows())
        {
            return new TsplProbeResult(
                printerName,
                TsplSupportLevel.Unsupported,
                DateTime.Now,
                null,
                "Быстрый режим работает только в Windows.");
        }

        if (printerName.Contains("pdf", StringComparison.OrdinalIgnoreCase))
        {
            return new TsplProbeResult(
                printerName,
                TsplSupportLevel.Unsupported,
                DateTime.Now,
                null,
                "PDF-принтеры не поддерживаются в быстром режиме.");
        }

        var normalizedName = printerName.Trim().ToLowerInvariant();

        // A substring test on the lowercased name, so any name containing one of these fragments
        // is rejected without a test write.
        if (ZplPrinterHints.Any(normalizedName.Contains))
        {
            return new TsplProbeResult(
                printerName,
                TsplSupportLevel.Unsupported,
                DateTime.Now,
                null,
                "Принтер Zebra (язык ZPL). Быстрый режим работает только с TSPL-принтерами. "
                + "Используйте обычный режим.");
        }

        // For unrecognized printers, attempt to send a test command.
        // If the command succeeds at the spooler level, mark as supported.
        var safeWidth = Math.Clamp(labelWidthMm, 10, 200);
        // Sizes are clamped to 10–200 mm before going into the probe, so 300 by 5 becomes 200 by
        // 10, while the cache entry still records the caller's unclamped size.
        var safeHeight = Math.Clamp(labelHeightMm, 10, 200);
        // Sets the label size, gap and direction and clears the buffer; there is no print command,
        // so no label should feed.
        var probePayload = $"SIZE {safeWidth} mm,{safeHeight} mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nCLS\r\n";
        var payloadBytes = Encoding.ASCII.GetBytes(probePayload);
        var probeWrite = WindowsRawPrinterChannel.Write(printerName, "PRIDEVIO-TSPL-Probe", payloadBytes);

        if (!probeWrite.IsSuccess)
        {
            // The channel's own error text, when it has one, becomes the reason shown for
            // Unsupported.
            return new TsplProbeResult(
                printerName,
                TsplSupportLevel.Unsupported,
                DateTime.Now,
                null,
                probeWrite.Error ?? "Не удалось отправить тестовую команду на принтер.");
        }

        return new TsplProbeResult(
            printerName,
            TsplSupportLevel.Supported,
            DateTime.Now,
            "Принтер принял тестовую команду. Если печать не идёт — переключитесь на обычный режим.",
            null);
    }

    /// <summary>
    /// The size fields let a cached verdict be reused only for the label size it was obtained with.
    /// </summary>
    private sealed record CachedProbeResult(
        TsplProbeResult Result,
        DateTime ExpiresAtUtc,
        int LabelWidthMm,
        int LabelHeightMm);
}
