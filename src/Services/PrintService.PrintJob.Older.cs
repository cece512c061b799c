using System;
using System.Collections.Concurrent;
using System.Drawing.Printing;
using Windows.Graphics.Printing;
using Windows.UI.Popups;
using pridevio.Services;

namespace pridevio.Services;

public sealed partial class PrintService
{
    /// <summary>
    /// Provides an immutable print job queued by the main application.
    /// </summary>
    /// <param name="AcceptedAt">The trusted receipt-time authority; zero when not stamped.</param>
    /// <param name="RawNumber">The number exactly as scanned, preserved for the receipt record.</param>
    /// <param name="SideDate">Whether the number and date are printed stacked side by side, number over date
    /// when vertical (the normal EmsPrintLabel outer-batch sticker), rather than the date centred across the
    /// band.</param>
    private readonly partial record struct PrintJob(
        string Number,
        long EnqueuedTimestamp,
        string Source,
        string? Reference,
        string? QrPayload,
        DateTime AcceptedAt,
        string? RawNumber,
        bool SideDate)
    {
        /// <summary>
        /// Gets the final printed number.
        /// </summary>
        public string Number { get; init; } = Number;

        /// <summary>
        /// Gets the DateTimeOffset.Ticks value at queue time.
        /// </summary>
        public long EnqueuedTimestamp { get; init; } = EnqueuedTimestamp;

        /// <summary>
        /// Gets the source label.
        /// </summary>
        public string Source { get; init; } = Source;

        /// <summary>
        /// Gets the source reference.
        /// </summary>
        public string? Reference { get; init; } = Reference;

        /// <summary>
        /// Gets the QR payload when the source supplied one.
        /// </summary>
        public string? QrPayload { get; init; } = QrPayload;
    }
}
