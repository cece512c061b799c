/*
 * Holds the outcome of checking whether a named printer supports TSPL, with when and how it was
 * checked.
 */
using System;
using System.Drawing.Printing;

namespace pridevio.Services;

public sealed record TsplProbeResult(
    string PrinterName,
    TsplSupportLevel SupportLevel,
    DateTime CheckedAtUtc,
    string Details,
    string? Error)
{
    /// <summary>
    /// True only for the Supported level; every other level counts as unsupported.
    /// </summary>
    public bool IsSupported => SupportLevel == TsplSupportLevel.Supported;
}
