/*
 * Turns the editor's buttons, held repeat buttons and overflow menu into a new draft, which is
 * handed to `_session.Apply` and followed by `AfterChange`. The draft is built with `WithEdit`,
 * `WithFrame` or `LabelSet.Create`. `UpdatePanel` reads the current draft, or a started gesture's
 * candidate values, to show the shift and size text and the accessibility help text. It also
 * enables each move and size button against the limits of the whole label or of the selected
 * element. Copies go between variants, either per element or per whole variant, or from another
 * size set; those that replace a variant or the whole draft clear other-variant state first.
 * `MoreMenu_Opening` rebuilds the menu from the current state each time, and `MoreMenuItems`
 * reuses it to give plain text to tests.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using pridevio.Models;
using pridevio.Services;
using pridevio.Windows.LabelEditor;
using Windows.System;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// 标签微调面板：平移、缩放，以及在变体和尺寸之间复制。
/// </summary>
public sealed partial class LabelEditorView
{
    /// <summary>旧的统计量没有了依据，就不要带着它去拿下一个。</summary>
    private void ForgetOtherStop()
    {
        // Cancels any running other-variant work and clears the busy flag, the retry and the stop,
        // so nothing worked out for the replaced draft carries over.
        _othersCts?.Cancel();
        _othersBusy = false;
        _othersRetry = null;
        _otherStop = null;
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e) => UndoStep();
    private void RedoButton_Click(object sender, RoutedEventArgs e) => RedoStep();
    private void ResetButton_Click(object sender, RoutedEventArgs e) => ResetSelected();

    private void MoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag maps to a unit step: the first value is the x step and the second the y step. An
        // unknown or missing Tag gives (0, 0), which the check below ignores.
        var (direction, delta) = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "left" => (-1, 0),
            "right" => (1, 0),
            "up" => (0, -1),
            "down" => (0, 1),
            _ => (0, 0),
        };
        if (direction != 0 || delta != 0)
        {
            // Control and Shift are read at click time and passed to `Nudge` as modifiers.
            Nudge(direction, delta, IsKeyDown(VirtualKey.Control), IsKeyDown(VirtualKey.Shift));
        }
    }

    private void SizeButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must be a signed integer such as "-1" or "+1". Invariant culture makes the sign
        // parse the same in every locale, and a non-numeric Tag does nothing.
        if (int.TryParse((sender as FrameworkElement)?.Tag as string, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var delta))
        {
            StepSizeOfSelected(delta);
        }
    }

    /// <summary>一轮按住只算一次调整：按住的那段正向反向抵消不算。</summary>
    private void RepeatButton_IsPressedChanged(DependencyObject sender, DependencyProperty property)
    {
        if (_session == null || sender is not ButtonBase b)
        {
            return;
        }
        if (b.IsPressed)
        {
            // 有对话框开着时不开始一轮按住。
            if (QuestionOpen)
            {
                return;
            }
            // Records the frame at press time and opens one gesture, so every repeat fired while
            // the button is held counts as a single step.
            _repeatHeld = true;
            _repeatFrameStart = _session.Draft.Frame;
            _session.BeginGesture();
            return;
        }
        // A release with no recorded press is ignored, for example when the press came while a
        // dialog was open, so `EndGesture` is never called unpaired.
        if (!_repeatHeld)
        {
            return;
        }
        _repeatHeld = false;
        _session.EndGesture();
        var start = _repeatFrameStart;
        // Only the Frame is compared. Holding right and then left back to the start gives equal
        // frames, so no search runs.
        var changed = start is not null && start != _session.Draft.Frame;
        _repeatFrameStart = null;
        UpdateBottom();
        if (changed)
        {
            SearchVariantsAsync(false);
        }
    }

    internal void CopyToOtherVariants(LabelElement element)
    {
        // With no edit for this element in the current variant there is nothing to copy.
        if (_session is null || element is null || QuestionOpen || EditVariant is not { } variant || _session.Draft.FindEdit(variant, element) is not { } edit)
        {
            return;
        }
        var draft = _session.Draft;
        foreach (var other in OtherVariants(variant, element))
        {
            // Each `WithEdit` result feeds the next one, and only the final draft is applied,
            // once.
            draft = draft.WithEdit(other, element, edit);
        }
        _session.Apply(draft);
        SettleLater(variant, element);
        AfterChange(frameChanged: false);
    }

    /// <summary>其他变体里与这个变体改法不同的个数。</summary>
    private int OthersDiffering(LabelVariantKey variant, LabelElement element) =>
        _session is null || _session.Draft.FindEdit(variant, element) is not { } edit ? 0
        : OtherVariants(variant, element).Count(other => _session.Draft.FindEdit(other, element) != edit);

    /// <summary>
    /// `Distinct` is needed because several tiles can share a variant. For example, tiles A, A, B
    /// and C, where C does not allow the element, give [B] when A is being edited.
    /// </summary>
    private List<LabelVariantKey> OtherVariants(LabelVariantKey variant, LabelElement element) =>
        _tiles.Select(t => t.Variant).Where(v => v != variant && v.Allows(element)).Distinct().ToList();

    private void CopyFromVariant(LabelVariantKey source)
    {
        if (_session is null || QuestionOpen || EditVariant is not { } target)
        {
            return;
        }
        var draft = _session.Draft;
        foreach (var element in LabelElement.Known)
        {
            // Only elements that both variants allow and the source has edited are copied; the
            // target keeps its edits for elements the source left alone.
            if (target.Allows(element) && source.Allows(element) && draft.FindEdit(source, element) is { } edit)
            {
                draft = draft.WithEdit(target, element, edit);
            }
        }
        ForgetOtherStop();
        _session.Apply(draft);
        AfterChange(frameChanged: false);
    }

    private void CopyFromSize(string key)
    {
        if (_session is null || _ctx is null || QuestionOpen || _ctx.Layouts.Find(key) is not { } set)
        {
            return;
        }
        // Copies the other size's edits, keeping their order, then replaces the whole draft with
        // that set's frame, printer name and edits; this is why relayout is true.
        var edits = new OrderedDictionary<string, ElementEdit>(StringComparer.Ordinal);
        foreach (var (name, edit) in set.Edits)
        {
            edits[name] = edit;
        }
        ForgetOtherStop();
        _session.Apply(LabelSet.Create(set.Frame, set.PrinterName, edits));
        AfterChange(frameChanged: true);
    }

    private void ResetShiftButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || _ctx is null || QuestionOpen)
        {
            return;
        }
        // Keeps the current scale while zeroing both shifts, and takes the printer name from the
        // context.
        var scale = _session.Draft.Frame.ScalePercent;
        ForgetOtherStop();
        _session.Apply(_session.Draft.WithFrame(LabelFrame.Create(0, 0, scale), _ctx.PrinterName));
        AfterChange(frameChanged: true);
    }

    /// <summary>
    /// Converts tenths of a millimetre to millimetres with one decimal in the UI culture; for
    /// example, 15 gives "1.5", or "1,5" where a comma is the decimal mark.
    /// </summary>
    private static string Mm(int tenthMm) => (tenthMm / 10.0).ToString("0.0", CultureInfo.CurrentUICulture);

    /// <summary>把偏移说成方向加距离。</summary>
    private static string ShiftText(int tenthMm, bool horizontal)
    {
        // The distance is always non-negative, because the sign is conveyed by the direction word;
        // an unrecognised direction gives the in-place text.
        var direction = EditorGeometry.DescribeShift(tenthMm, horizontal).Item1;
        var distance = Mm(Math.Abs(tenthMm));
        return direction switch
        {
            "left" => F("LabelEditor_ValueLeft", distance),
            "right" => F("LabelEditor_ValueRight", distance),
            "up" => F("LabelEditor_ValueUp", distance),
            "down" => F("LabelEditor_ValueDown", distance),
            _ => T("LabelEditor_ValueInPlace"),
        };
    }

    private string SizeText(LabelElement element, int size)
    {
        // The QR code shows a printed size in millimetres only when a result exists and its module
        // dots are positive; otherwise the value is shown as a percentage.
        if (ReferenceEquals(element, LabelElement.Qr) && _result is not null)
        {
            var qr = FindElement(LabelElement.Qr.Name);
            if (qr?.QrModuleDots is { } module and > 0)
            {
                // Modules across = final width in dots ÷ module dots. Each size unit away from
                // `qr.Size` adds 0.125 mm per module, and the gesture's size is used if one
                // exists. Example: 20 mm wide at 8 dots/mm with 4-dot modules gives 40 modules of
                // 0.5 mm; at two units larger, 40 × 0.75 = 30.0 mm.
                var printed = qr.FinalMm.Width * _result.DotsPerMm / module;
                var step = ((_gesture?.Size ?? size) - qr.Size) * 0.125f;
                var mm = module / _result.DotsPerMm + step;
                return F("LabelEditor_ValueMm", Math.Max(0, printed * mm).ToString("0.0", CultureInfo.CurrentUICulture));
            }
        }
        return F("LabelEditor_ValuePercent", size);
    }

    private void UpdatePanel()
    {
        if (_session is null || _ctx is null)
        {
            return;
        }
        var draft = _session.Draft;
        var none = _selected is null;
        // These normalised dimensions are used only for the whole-label scope text.
        var width = LabelLayoutSettings.NormalizeDimensionMm(_ctx.WidthMm, 40);
        var height = LabelLayoutSettings.NormalizeDimensionMm(_ctx.HeightMm, 30);
        ScopeTitleText.Text = ElementName(_selected?.Name);
        int dx, dy, size, maxShift, minSize, maxSize;
        ElementEdit? edit = null;
        if (none)
        {
            // The whole label shows its frame shift through `FrameShown` with the 180° flag, with
            // limits of ±50 tenths and a scale of 80–110.
            dx = EditorGeometry.FrameShown(draft.Frame.DxTenthMm, _ctx.Rotate180);
            dy = EditorGeometry.FrameShown(draft.Frame.DyTenthMm, _ctx.Rotate180);
            size = draft.Frame.ScalePercent;
            maxShift = 50;
            (minSize, maxSize) = (80, 110);
        }
        else
        {
            edit = EditVariant is { } variant ? draft.FindEdit(variant, _selected!) : null;
            // The value shown is the selected element's edit for the current variant or, failing
            // that, its identity values; the limits are ±100 tenths and the element's own size
            // range.
            var shown = edit ?? _selected!.Identity;
            dx = shown.DxTenthMm;
            dy = shown.DyTenthMm;
            size = shown.Size;
            maxShift = 100;
            (minSize, maxSize) = (_selected!.MinSize, _selected.MaxSize);
        }
        // 手势期间画布先于调用方改本体，面板要读同一份候选
        if (_gesture is { Started: true } gesture)
        {
            dx = gesture.Dx;
            dy = gesture.Dy;
            size = gesture.Size;
        }

        var parts = new List<string>(2);
        if (dx != 0) { parts.Add(ShiftText(dx, true)); }
        if (dy != 0) { parts.Add(ShiftText(dy, false)); }
        // Horizontal comes before vertical, joined by a comma; when both are zero, a single
        // in-place text is shown.
        ShiftValue.Text = parts.Count == 0 ? T("LabelEditor_ValueInPlace") : string.Join(", ", parts);
        SizeValue.Text = none ? F("LabelEditor_ValuePercent", size) : SizeText(_selected!, size);

        // A move button is disabled once its limit is reached; for example, dx = 50 with a limit
        // of 50 disables Right.
        MoveLeftButton.IsEnabled = dx > -maxShift;
        MoveRightButton.IsEnabled = dx < maxShift;
        MoveUpButton.IsEnabled = dy > -maxShift;
        MoveDownButton.IsEnabled = dy < maxShift;
        // For the QR code, Smaller is disabled at 2 or fewer module dots whatever the size.
        var qrMin = ReferenceEquals(_selected, LabelElement.Qr) && FindElement(LabelElement.Qr.Name)?.QrModuleDots is { } m && m <= 2;
        SmallerButton.IsEnabled = size > minSize && !qrMin;
        LargerButton.IsEnabled = size < maxSize;

        var others = !none && EditVariant is { } editVariant ? OtherVariants(editVariant, _selected!).Count : 0;
        AllVariantsCheck.Visibility = others > 0 ? Visibility.Visible : Visibility.Collapsed;
        // For the whole label, Reset needs a non-identity frame. For an element, it needs an edit
        // in this variant or, with all variants on, an edit in any other variant that allows the
        // element.
        ResetButton.IsEnabled = none ? !draft.Frame.IsIdentity
            : edit is not null || (_allVariants && EditVariant is { } reset && OtherVariants(reset, _selected!).Any(o => draft.FindEdit(o, _selected!) is not null));
        ScopeText.Text = none ? F("LabelEditor_ScopeAll", width, height) : string.Empty;
        ScopeText.Visibility = none && _tiles.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        AutomationProperties.SetHelpText(LabelEditorCanvas,
            F("LabelEditor_A11yState", ElementName(_selected?.Name), ShiftText(dx, true), ShiftText(dy, false), SizeValue.Text));
        UpdateBottom();
    }

    private static string SizeSetText(string key)
    {
        // A key such as "60x40L" gives width 60, height 40 and the landscape suffix. With no 'x',
        // or 'x' at index 0, the whole base becomes the width and the height is empty.
        var landscape = key.EndsWith('L');
        var baseKey = landscape ? key[..^1] : key;
        var x = baseKey.IndexOf('x');
        var width = x > 0 ? baseKey[..x] : baseKey;
        var height = x > 0 ? baseKey[(x + 1)..] : string.Empty;
        return F("LabelEditor_SizeItem", width, height) + (landscape ? ", " + T("LabelEditor_TitleLandscape") : string.Empty);
    }

    private void AllVariantsCheck_Changed(object sender, RoutedEventArgs e)
    {
        _allVariants = AllVariantsCheck.IsChecked.GetValueOrDefault();
        if (!_allVariants)
        {
            // Unchecking drops `_otherStop`, so the next warnings update does not use it.
            _otherStop = null;
        }
        UpdatePanel();
        UpdateWarnings();
    }

    private void MoreMenu_Opening(object sender, object e)
    {
        // The menu is cleared on every opening so its items match the current state; without a
        // session it stays empty.
        MoreMenu.Items.Clear();
        if (_session is null || _ctx is null)
        {
            return;
        }
        // Actions are disabled while a dialog is open or any gesture exists.
        var idle = !QuestionOpen && _gesture is null;
        var draft = _session.Draft;
        // Offered only when all variants is off and at least one other variant edits this element
        // differently; the count goes into the text.
        if (!_allVariants && _selected is { } selected && EditVariant is { } editVariant && OthersDiffering(editVariant, selected) is var differing and > 0)
        {
            var copy = new MenuFlyoutItem { Text = F("LabelEditor_SameInOthers", differing), IsEnabled = idle };
            copy.Click += (_, _) => CopyToOtherVariants(selected);
            MoreMenu.Items.Add(copy);
        }
        var variants = new MenuFlyoutSubItem { Text = T("LabelEditor_CopyFromVariant"), IsEnabled = idle };
        foreach (var tile in _tiles.DistinctBy(t => t.Variant))
        {
            // Skips the variant being edited and variants with no edits; `source` is captured per
            // item.
            if (EditVariant is { } editVariantSkip && tile.Variant == editVariantSkip)
            {
                continue;
            }
            if (!draft.HasEditsFor(tile.Variant))
            {
                continue;
            }
            var source = tile.Variant;
            var item = new MenuFlyoutItem { Text = VariantCatalog.Title(source, T) };
            item.Click += (_, _) => CopyFromVariant(source);
            variants.Items.Add(item);
        }
        if (variants.Items.Count > 0)
        {
            MoreMenu.Items.Add(variants);
        }
        var sizes = new MenuFlyoutSubItem { Text = T("LabelEditor_CopyFromSize"), IsEnabled = idle };
        // Lists every size set except the current one, matched by ordinal key.
        foreach (var (key, _) in _ctx.Layouts.Sets)
        {
            if (key.Equals(_ctx.SetKey, StringComparison.Ordinal))
            {
                continue;
            }
            var copy = key;
            var item = new MenuFlyoutItem { Text = SizeSetText(copy) };
            item.Click += (_, _) => CopyFromSize(copy);
            sizes.Items.Add(item);
        }
        if (sizes.Items.Count > 0)
        {
            MoreMenu.Items.Add(sizes);
        }
        // Offered only when the current tile has more than one sample.
        if ((CurrentTile?.Samples.Count ?? 0) > 1)
        {
            var item = new MenuFlyoutItem { Text = T("LabelEditor_NextSample"), IsEnabled = idle };
            item.Click += (_, _) => StepSample(+1);
            MoreMenu.Items.Add(item);
        }
        // The separator appears only if something comes before Reset all.
        if (MoreMenu.Items.Count > 0)
        {
            MoreMenu.Items.Add(new MenuFlyoutSeparator());
        }
        // Reset all is disabled when the draft is empty.
        var all = new MenuFlyoutItem { Text = T("LabelEditor_ResetAll"), IsEnabled = idle && !draft.IsEmpty };
        all.Click += (_, _) => ResetAll();
        MoreMenu.Items.Add(all);
    }

    /// <summary>一句一项给测试 用文字，不碰具体是什么控件。</summary>
    internal IReadOnlyList<string> MoreMenuItems()
    {
        // Builds the real menu by calling the opening handler. Submenus get "›", disabled items
        // get "(off)" and separators become "—".
        MoreMenu_Opening(MoreMenu, EventArgs.Empty);
        return MoreMenu.Items.Select(i => i switch
        {
            MenuFlyoutSubItem s => s.Text + " ›" + (s.IsEnabled ? string.Empty : " (off)"),
            MenuFlyoutItem m => m.Text + (m.IsEnabled ? string.Empty : " (off)"),
            _ => "—",
        }).ToArray();
    }
}
