/*
 * Declares the results of grouping label numbers by variant: a summary holding examples,
 * first-to-last ranges and counts per variant key, and a sample tying one number to its QR flag,
 * source and variant.
 */
using pridevio.Models;
using pridevio.Helpers;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net.Sockets;
using System.Text.Json;
using WinForms = System.Windows.Forms;
using System.Windows.Forms;
using D = System.Drawing;

namespace pridevio.Services;

public partial class PrintService
{
    internal sealed record VariantSummary(
        LabelVariantKey Variant, IReadOnlyList<string> Examples,
        IReadOnlyList<(int First, int Last)> Ranges, int Count, int Checked,
        bool Rare, bool NoQrNote);

    internal sealed record VariantSample(
        string Number, bool Qr, int Source, LabelVariantKey Variant);
}
