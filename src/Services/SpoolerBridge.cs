/*
 * Immutable record structs describing a raw printer write's result and per-stage timings, plus a
 * printer's driver details.
 */
using Microsoft.Win32.SafeHandles;

namespace pridevio.Services;

/// <summary>
/// Omitting Timings yields default, where every stage value is null.
/// </summary>
internal readonly record struct RawPrinterWriteResult(
    bool IsSuccess,
    int BytesWritten,
    int Win32Error,
    string? Error,
    RawPrinterWriteTimings Timings = default
);

internal readonly record struct RawPrinterWriteTimings(
    double? OpenMs,
    double? StartDocMs,
    double? StartPageMs,
    double? WriteMs,
    double? EndPageMs,
    double? EndDocMs,
    double? CloseMs
);

internal readonly record struct PrinterDriverInfo(
    string? Driver,
    string? Port,
    string? PrintProcessor,
    string? DataType
);
