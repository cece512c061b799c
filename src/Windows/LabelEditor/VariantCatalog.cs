/*
 * Turns the samples found in a printed file into editor tiles, one per variant, and produces the
 * texts shown on them. Build asks PrintService for the variant summaries, gathers each variant's
 * numbers and example candidates from the samples, and narrows the candidates with PickSamples,
 * which ranks numbers by WidthWeight. InitialTile then picks an index into the list Build
 * returned. Title, Examples and ExampleNumbers render a tile's heading and example line through a
 * caller-supplied lookup from resource key to text.
 */
using pridevio.Models;
using pridevio.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static pridevio.Services.PrintService;

namespace pridevio.Windows.LabelEditor;

/// <summary>The label editor works one variant at a time: samples found in the printed file are grouped by
/// their variant, and each variant becomes one tile of the editor.</summary>
internal static class VariantCatalog
{
    /// <summary>
    /// An example number together with the QR state it is shown in, as decided per sample in Build.
    /// </summary>
    internal readonly record struct SampleRef(string Number, bool Qr);

    /// <summary>One editor target. Numbers lists the distinct sample numbers of the variant in sample order;
    /// Ranges comes from the variant summary (<see cref="PrintService.VariantSummary.Ranges"/>) for compact
    /// examples.</summary>
    internal sealed record Tile(LabelVariantKey Variant, IReadOnlyList<string> Numbers,
        IReadOnlyList<SampleRef> Samples, IReadOnlyList<(int First, int Last)> Ranges, int Count, int Checked,
        bool Rare, bool NoQrNote);

    /// <summary>Groups the samples by variant and attaches the summary of each variant. Every summarized variant
    /// gets a tile; QR tiles come first, then non-QR tiles, and tiles without samples are dropped.</summary>
    public static IReadOnlyList<Tile> Build(IReadOnlyList<VariantSample> samples,
        IReadOnlyList<VariantSource> sources, string lastPrinted)
    {
        IReadOnlyList<VariantSummary> summary = PrintService.SummarizeVariants(samples, sources);
        var all = new List<Tile>(summary.Count);
        foreach (VariantSummary s in summary)
        {
            // Collects the distinct numbers of the variant and one example per number.
            var refs = new List<SampleRef>();
            var known = new List<string>();
            // True when the variant has at least one sample without QR.
            bool qrExists = samples.Any(x => x.Variant == s.Variant && !x.Qr);
            foreach (VariantSample sample in samples)
            {
                if (sample.Variant != s.Variant) continue;
                // Keeps first-seen order and counts each number once, including samples that are
                // later skipped as examples.
                if (!known.Contains(sample.Number, StringComparer.Ordinal)) known.Add(sample.Number);
                // Example: in a non-QR variant that has a sample without QR, every example gets Qr
                // false even if its own sample had QR; otherwise the sample's own state is kept.
                bool wantQr = s.Variant.HasQr || !qrExists ? sample.Qr : false;
                // A QR variant only takes its QR samples as examples.
                if (s.Variant.HasQr && !sample.Qr) continue;
                // Only the first qualifying sample of a number becomes its example, so its Qr
                // state wins over later duplicates.
                if (!refs.Any(r => string.Equals(r.Number, sample.Number, StringComparison.Ordinal)))
                    refs.Add(new SampleRef(sample.Number, wantQr));
            }
            all.Add(new Tile(s.Variant, known, PickSamples(refs, lastPrinted), s.Ranges, s.Count, s.Checked,
                s.Rare, s.NoQrNote));
        }
        // Non-QR tiles keep their summary order after the QR tiles; a QR variant whose samples all
        // lack QR has no examples and is dropped here.
        return all.Where(t => t.Variant.HasQr)
            .Concat(all.Where(t => !t.Variant.HasQr)).Where(t => t.Samples.Count > 0).ToArray();
    }

    /// <summary>The example samples for a tile: the preferred number first when it belongs to the tile (otherwise
    /// the first sample), then the widest and the narrowest number, each only once.</summary>
    public static IReadOnlyList<SampleRef> PickSamples(IReadOnlyList<SampleRef> all, string preferred)
    {
        if (all.Count == 0) return Array.Empty<SampleRef>();
        SampleRef print = all.FirstOrDefault(r => string.Equals(r.Number, preferred?.Trim(), StringComparison.Ordinal));
        // A missed match leaves the default struct, whose Number is null, so the first candidate
        // is used instead.
        if (print.Number == null) print = all[0];
        // Ties in weight go to the longer number; e.g. "111" weighs 1.65 and "80" weighs 2.0, so
        // "80" is the wider of the two and "111" the narrower.
        SampleRef widest = all.OrderByDescending(r => WidthWeight(r.Number)).ThenByDescending(r => r.Number.Length).First();
        SampleRef narrowest = all.OrderBy(r => WidthWeight(r.Number)).ThenBy(r => r.Number.Length).First();
        var picks = new List<SampleRef> { print };
        // Widest and narrowest may equal the first pick or each other, so the result holds one to
        // three entries.
        foreach (SampleRef r in new[] { widest, narrowest })
            if (!picks.Any(p => string.Equals(p.Number, r.Number, StringComparison.Ordinal))) picks.Add(r);
        return picks;
    }

    /// <summary>An estimate of the printed width of a number, with narrower characters (1, signs, spaces)
    /// weighted lower.</summary>
    public static double WidthWeight(string number)
    {
        double w = 0;
        // Example: "12-3" weighs 0.55 + 1.0 + 0.5 + 1.0 = 3.05; letters and other symbols count
        // 1.1 each.
        foreach (char c in number) w += c switch { '1' => 0.55, '-' or '.' => 0.5, ' ' => 0.35, _ => char.IsAsciiDigit(c) ? 1.0 : 1.1 };
        return w;
    }

    /// <summary>Which tile the editor shows first: the variant of the last printed number — preferring a sample
    /// with the QR state given by <paramref name="qrPrinted"/> — otherwise the tile with the largest count.</summary>
    public static int InitialTile(IReadOnlyList<Tile> tiles, IReadOnlyList<VariantSample> samples,
        string lastPrinted, bool qrPrinted)
    {
        // -1 tells the caller there is no tile to show.
        if (tiles.Count == 0) return -1;
        string last = lastPrinted?.Trim();
        if (!string.IsNullOrEmpty(last))
        {
            // Tile membership comes from the samples' own variants, not from a tile's examples.
            VariantSample sample = samples.FirstOrDefault(s =>
                string.Equals(s.Number, last, StringComparison.Ordinal) && s.Qr == qrPrinted) ??
                samples.FirstOrDefault(s => string.Equals(s.Number, last, StringComparison.Ordinal));
            // A sample with the requested QR state is preferred, then any sample with that number;
            // if its variant has no tile because Build dropped it, the count fallback below runs.
            if (sample != null)
                for (int i = 0; i < tiles.Count; i++) if (tiles[i].Variant == sample.Variant) return i;
        }
        // A QR sheet stays among the QR tiles (when such a tile exists); the largest count wins.
        bool hasQr = qrPrinted && tiles.Any(t => t.Variant.HasQr);
        // Stays -1 until the first eligible tile; when hasQr is true at least one QR tile exists,
        // so it is always set for a non-empty list.
        int checkedBest = -1;
        for (int i = 0; i < tiles.Count; i++)
        {
            if (hasQr && !tiles[i].Variant.HasQr) continue;
            // The strict comparison gives ties to the earlier tile, so among equal counts QR tiles
            // win, since Build puts them first.
            if (checkedBest < 0 || tiles[i].Count > tiles[checkedBest].Count) checkedBest = i;
        }
        return Math.Max(0, checkedBest);
    }

    /// <summary>The tile heading, e. g. "With QR, number above, no date".</summary>
    public static string Title(LabelVariantKey variant, Func<string, string> text)
    {
        var parts = new List<string>(3);
        // Qr values "noqr" and "old" get their own wording; every other value reads as with QR.
        parts.Add(text(variant.Qr switch { "noqr" => "LabelEditor_VariantNoQr", "old" => "LabelEditor_VariantSpecial", _ => "LabelEditor_VariantWithQr" }));
        // The number position is named only for QR variants, and anything other than "beside"
        // reads as above.
        if (variant.HasQr) parts.Add(text(string.Equals(variant.Number, "beside", System.StringComparison.Ordinal)
            ? "LabelEditor_VariantNumberBeside" : "LabelEditor_VariantNumberAbove"));
        // Example: a "noqr" variant with Date "row" yields the no-QR text and the bottom-date text
        // joined by ", ".
        parts.Add(text(variant.Date switch { "side" => "LabelEditor_VariantDateSide", "row" => "LabelEditor_VariantDateBottom",
            "rows2" => "LabelEditor_VariantDateBottom2", _ => "LabelEditor_VariantNoDate" }));
        return string.Join(", ", parts);
    }

    /// <summary>The localized "Examples:" line of a tile.</summary>
    public static string Examples(Tile tile, Func<string, string> text, bool useRuns)
        => string.Format(CultureInfo.CurrentUICulture, text("LabelEditor_VariantExamples"),
            ExampleNumbers(tile, useRuns));

    /// <summary>The bare value of an "Examples:" line: up to three ranges as "first–last", otherwise up to three
    /// numbers. The caller owns the localized label and all surrounding markup.</summary>
    public static string ExampleNumbers(Tile tile, bool useRuns)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // Ranges are used only when runs are requested and there are one to three of them; e.g.
        // (5,5) and (7,9) give "5, 7–9". Otherwise the first three numbers in sample order are
        // listed.
        IEnumerable<string> parts = useRuns && tile.Ranges.Count is > 0 and <= 3 ? tile.Ranges
            .Select(r => r.First == r.Last ? r.First.ToString(CultureInfo.InvariantCulture)
                : string.Create(CultureInfo.InvariantCulture, $"{r.First}–{r.Last}"))
            : tile.Numbers.Take(3);
        return string.Join(", ", parts);
    }
}
