/*
 * Finds label variants for the current layout and turns them into selectable tiles. A search
 * builds sources and a query on the UI thread and runs the printer service's search on a
 * background thread. Results are applied only if their version is still the latest. When an Ozon
 * source is involved, a sweep then merges extra samples in. Rebuilding tiles keeps the previous
 * tile or picks an initial one, clears a selection the tile does not allow, and re-renders only if
 * the shown sample changed. The tile row keeps keyboard focus across rebuilds.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using pridevio.Models;
using pridevio.Services;
using static pridevio.Services.PrintService;
using Windows.Graphics.Imaging;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// Визуальный подбор варианта — поиск, плитки, выбор образца и скачок по
/// расположению. Поиск идёт на фоновом потоке и не мешает печати страницы, а
/// ответы, пришедшие после кадров превью, отбрасываются по номеру версии.
/// </summary>
public sealed partial class LabelEditorView
{
    /// <summary>Источники поиска — основная этикетка профиля и дополнительные.</summary>
    private VariantSource[] Sources()
    {
        // The profile's own source is always first. QR is requested only for Ozon with QR enabled,
        // and margins and DPI come from the editor's current fields.
        var list = new List<VariantSource>(3)
        {
            new(_ctx!.Profile, _ctx.Profile == ProfileType.Ozon && _ctx.QrEnabled,
                _ctx.PrintDate, _ctx.Mode, _gdiDpi, _marginX, _marginY)
        };
        // A missing extra list counts as empty, and an extra equal to the main profile is skipped
        // so it is not searched twice.
        foreach (var extra in _ctx!.ExtraProfiles ?? [])
        {
            if (extra == _ctx.Profile)
                continue;
            // An extra profile whose marketplace yields no mark is left out of the search.
            string? mark = ExtraSourceRules.MarkOf(ExtraSourceRules.MarketplaceOf(extra));
            if (mark is not null)
                list.Add(new VariantSource(extra,
                    extra == ProfileType.Ozon && _ctx.QrEnabled,
                    _ctx.PrintDate, _ctx.Mode, _gdiDpi, _marginX, _marginY, mark));
        }
        return [.. list];
    }

    /// <summary>
    /// The frame is passed only when the draft has one; otherwise the query carries null.
    /// </summary>
    private VariantQuery Query(IReadOnlyList<VariantSource> sources) => new(
        _ctx!.WidthMm, _ctx.HeightMm, _ctx.Landscape, _ctx.Rotate180,
        _session!.Draft.HasFrame ? _session.Draft.Frame : null, sources);

    /// <summary>Ищет варианты этикетки для текущего макета на фоновом потоке.</summary>
    private async Task SearchVariantsAsync(bool initial)
    {
        if (_ctx is null || _session is null)
            return;
        // Any running search is cancelled. The new token is linked to the editor's lifetime, so
        // closing the editor cancels it too.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _searchCts = cts;
        // Each search takes a new version; results and sweeps carrying an older number are
        // discarded when they arrive.
        int version = ++_searchVersion;
        _searching = true;
        _sweepDone = false;                                                    // ждём новый поиск
        UpdateTiles();
        var sources = Sources();
        var query = Query(sources);
        // The print service is captured on the UI thread, so the background call never reads _ctx
        // while the context is being replaced.
        var print = _ctx.Print;

        IReadOnlyList<VariantSample> found;
        try
        {
            // Cancellation ends the method without touching state; any other failure is treated as
            // an empty result.
            found = await Task.Run(() => print.DescribeVariants(query, cts.Token), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // Поиск не удался — плитки покажут только текущий вариант.
            found = Array.Empty<VariantSample>();
        }
        // A newer search or a closed editor makes this answer stale, so it is dropped.
        if (version != _searchVersion || _life.IsCancellationRequested)
            return;

        _found = [.. found];                                                   // найденные — в каталог
        _sources = sources;
        _searching = false;
        RebuildTiles(initial);
        RequestRender();
        ScheduleThumbnails();

        // The sweep runs without being awaited and uses the same version and token, so a later
        // search makes its result stale.
        if (sources.Any(s => s.Profile == ProfileType.Ozon))
            // Для Ozon найденные образцы дополняются отдельным сбором.
            _ = SweepAsync(query, version, cts.Token);
    }

    /// <summary>
    /// Дополняет найденные образцы результатами сбора; повторы по номеру и
    /// признаку QR отбрасываются. Устаревший ответ не применяется.
    /// </summary>
    private async Task SweepAsync(VariantQuery query, int version, CancellationToken ct)
    {

        IReadOnlyList<VariantSample> extra;
        try
        {
            extra = await _ctx!.Print.StartVariantSweep(query, null, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // Сбор не удался — плитки останутся по обычному поиску.
            return;
        }
        if (version != _searchVersion || _life.IsCancellationRequested)
            return;

        // Sweep samples come first and win on duplicates. Example: sweep (A, QR) and (B, no QR),
        // found (A, QR) and (A, no QR) merge to (A, QR), (B, no QR), (A, no QR).
        var merged = new List<VariantSample>(extra);
        var seen = new HashSet<(string Number, bool Qr)>(
            extra.Select(s => (s.Number, s.Qr)));
        foreach (var sample in _found)
            if (seen.Add((sample.Number, sample.Qr)))
                merged.Add(sample);
        // Here _sweepDone is set only after a merge is applied; a failed or stale sweep leaves it
        // false.
        _found = merged;
        _sweepDone = true;
        RebuildTiles(initial: false);
        ScheduleThumbnails();
    }

    /// <summary>Отбирает плитки и подбирает выбранную.</summary>
    private void RebuildTiles(bool initial)
    {
        // Какую плитку показывали до обновления — на ней остаётся выбор.
        LabelVariantKey? previous = _tileIndex >= 0 && _tileIndex < _tiles.Count
            ? _tiles[_tileIndex].Variant : null;
        var sample = CurrentSample;
        string? number = sample?.Number;
        string? last = SafeLastPrinted();
        // The catalog is anchored on the shown sample's number, or on the last printed one if
        // nothing is shown.
        _tiles = VariantCatalog.Build(_found, _sources, number ?? last);
        _tileBitmaps.Clear();
        int index = -1;
        // On a non-initial rebuild the previous variant keeps the selection; if several tiles
        // share it, the last match wins.
        if (!initial && previous.HasValue)
            for (int i = 0; i < _tiles.Count; i++)
                if (_tiles[i].Variant == previous.Value)
                    index = i;
        // If no previous variant is found, the catalog chooses a start tile from the last printed
        // number and the QR flag; it may return −1.
        if (index < 0)
            index = VariantCatalog.InitialTile(_tiles, _found, last, _ctx?.QrPrinted ?? false);
        _tileIndex = index;
        _sampleIndex = 0;
        // The sample index falls back to 0 and moves to the last sample whose number equals the
        // previously shown one.
        if (index >= 0 && number is not null)
        {
            var samples = _tiles[index].Samples;
            for (int i = 0; i < samples.Count; i++)
                if (string.Equals(samples[i].Number, number, StringComparison.Ordinal))
                    _sampleIndex = i;
        }

        // A selected element that the new tile's variant does not allow is dropped.
        if (_selected is not null && CurrentTile is { } tile && !tile.Variant.Allows(_selected))
            _selected = null;

        UpdateTiles();
        UpdatePanel();
        UpdateWarnings();
        // A preview is requested only when the shown sample's number changed; the sweep path
        // relies on this check.
        if (!string.Equals(CurrentSample?.Number, number, StringComparison.Ordinal))
            RequestRender();
    }

    /// <summary>Номер последнего напечатанного образца или null, если его не прочитать.</summary>
    private string? SafeLastPrinted()
    {
        // Any exception from the service yields null, so tile selection goes on without a last
        // printed number.
        try { return _ctx?.Print.LastPrintedNumber; }
        catch { return null; }
    }
    /// <summary>Выбранная плитка или null.</summary>
    private VariantCatalog.Tile? CurrentTile =>
        _tileIndex < 0 || _tileIndex >= _tiles.Count ? null : _tiles[_tileIndex];

    /// <summary>Образец показанного снимка этикетки.</summary>
    private VariantCatalog.SampleRef? CurrentSample
    {
        get
        {
            var tile = CurrentTile;
            // The index is clamped to the tile's samples: with 3 samples, an index of 5 shows the
            // third.
            return tile is not null && tile.Samples.Count > 0
                ? tile.Samples[Math.Clamp(_sampleIndex, 0, tile.Samples.Count - 1)]
                : null;
        }
    }

    /// <summary>
    /// На какую этикетку относятся кнопки сдвига: на вариант из результата
    /// предпросмотра, если он известен, иначе — на вариант выбранной плитки.
    /// </summary>
    private LabelVariantKey? EditVariant =>
        _result is not null && LabelVariantKey.TryParse(_result.VariantKey, out var key) && key.IsKnown
            ? key : CurrentTile?.Variant;

    /// <summary>
    /// Перестраивает ряд плиток. Плитка, на которой стоял фокус клавиатуры,
    /// получает его снова.
    /// </summary>
    private void UpdateTiles()
    {
        int? focused = null;
        // Focus is remembered only for a keyboard-focused tile button in this panel, through its
        // int Tag, because clearing the children loses focus.
        if (XamlRoot is not null
            && FocusManager.GetFocusedElement(XamlRoot) is Button current
            && current.Tag is int tag
            && current.FocusState == FocusState.Keyboard
            && TilesPanel.Children.Contains(current))
            focused = tag;
        TilesPanel.Children.Clear();
        _tileImages.Clear();

        // While the first search has no tiles yet, only the searching indicator is shown.
        if (_searching && _tiles.Count == 0)
        {
            TilesArea.Visibility = Visibility.Visible;
            TilesSearching.Visibility = Visibility.Visible;
            TilesScroll.Visibility = Visibility.Collapsed;
            return;
        }

        // A single tile gives nothing to choose, so the row is hidden unless there are at least
        // two.
        TilesArea.Visibility = _tiles.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        TilesSearching.Visibility = Visibility.Collapsed;
        TilesScroll.Visibility = Visibility.Visible;
        // Первая плитка без QR после плиток с QR отделяется полоской.
        bool? seenQr = null;
        for (int i = 0; i < _tiles.Count; i++)
        {
            var tile = _tiles[i];
            // seenQr starts as null, so there is never a divider before the first tile. QR, QR,
            // plain, QR, plain gets a divider before each plain tile.
            if (seenQr == true && !tile.Variant.HasQr)
                TilesPanel.Children.Add(new Border
                {
                    Width = 1,
                    Margin = new Thickness(4, 6, 4, 6),
                    Background = ThemeBrush("DividerStrokeColorDefaultBrush")
                });
            seenQr = tile.Variant.HasQr;
            Button tileButton = BuildTile(i, tile);
            // A new button can take focus only after it is loaded, so the focus is restored from
            // its Loaded event.
            if (i == focused)
                tileButton.Loaded += (_, _) => tileButton.Focus(FocusState.Programmatic);
            TilesPanel.Children.Add(tileButton);
        }
    }
}
