namespace pridevio.Services.Usage;

/// <summary>
/// Snapshot of the print success/error counters.
/// <see cref="Empty"/> is the all-zeros/null default.
/// </summary>
public sealed record UsagePrintSnapshot(
    int Printed,
    int Tspl,
    int Gdi,
    int Fallback,
    int Failed,
    string? LastError,
    string? LastErrorAtUtc)
{
    public string? RawError { get; init; }

    public int? GdiAvgMs { get; init; }
    public int? GdiStartAvgMs { get; init; }
    public int? GdiEndAvgMs { get; init; }
    public int? TsplAvgMs { get; init; }

    public static UsagePrintSnapshot Empty { get; } =
        new(Printed: 0, Tspl: 0, Gdi: 0, Fallback: 0, Failed: 0, LastError: null, LastErrorAtUtc: null);
}
