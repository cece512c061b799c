/*
 * Drives the editor's message area, notice bar, step prompt and footer, routes keyboard input, and
 * runs the close and save flow. UpdateWarnings gathers lines from several sources: the stop
 * message, render result codes, the frame, the QR size, the wide-number sample and the
 * other-variant stop. It splits them between a two-line warning panel and two jump lines.
 * ScheduleSampleCheck feeds the wide-number line from a background preview pass that reports back
 * through the dispatcher queue. UpdateBottom and UpdateStep build the footer from CurrentStep,
 * which compares the draft with the last test print. Root_PreviewKeyDown times keystrokes to spot
 * scanner bursts and swallows Enter and burst-ending Space. Every exit passes through Finish,
 * which cancels in-flight work once and completes _done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// The label editor scene: preview canvas, the variant tab strip, the selection
/// inspector, and the question strip.
/// </summary>
public sealed partial class LabelEditorView
{
    /// <summary>
    /// Rebuilds every warning and notice from current state, so any change can call it again. The
    /// order in which lines are added decides which two reach the panel: stop message, result
    /// codes, frame, QR minimum, wide number, then other variant.
    /// </summary>
    private void UpdateWarnings()
    {
        var lines = new List<string>();
        if (_stopMessage != null) lines.Add(T(_stopMessage));
        var result = _result;
        if (result != null)
        {
            foreach (var warning in result.Warnings)
            {
                // Codes outside this table map to null and are dropped unless the edit-clamp rule
                // below picks a key.
                var key = warning switch
                {
                    "frame-shrunk" => "LabelEditor_WarnShrunk",
                    "frame-crop" => "LabelEditor_WarnCrop",
                    "overlap" => "LabelEditor_WarnOverlap",
                    _ => null,
                };
                // The marker carries the selected element's name, so clamp codes for other
                // elements are ignored. Example: with the qr element selected, "edit-clamp:qr:" is
                // the marker. A code "edit-clamp:qr:near-qr" has a tail containing "qr" and picks
                // WarnQrNear, while "edit-clamp:qr:left" picks WarnEdge.
                var marker = "edit-clamp:" + _selected?.Name + ":";
                if (key == null && _selected != null && warning.StartsWith(marker, StringComparison.Ordinal))
                    key = warning[marker.Length..].Contains("qr", StringComparison.Ordinal) ? "LabelEditor_WarnQrNear" : "LabelEditor_WarnEdge";
                if (key != null) lines.Add(T(key));
            }
            if (_session != null && FrameWarningKey(result, _session.Draft.Frame) is { } frameKey) lines.Add(T(frameKey));
            // The QR minimum line applies only while the QR element is selected and its rendered
            // module dot count is 2 or less.
            if (ReferenceEquals(_selected, LabelElement.Qr)
                && FindElement(LabelElement.Qr.Name)?.QrModuleDots is { } dots and <= 2) lines.Add(T("LabelEditor_WarnQrMin"));

        }
        // A sample of the current variant that the edits push against the frame.
        string wideLine = null;
        if (_wideNumber is not null)
        {
            wideLine = T("LabelEditor_WarnWideNumber");
            lines.Add(wideLine);
        }

        string otherLine = null;
        // The other-variant line needs all-variants mode and a non-null element and message in the
        // tuple. It is left out while that variant's tile is the one already shown.
        if (_allVariants && _otherStop is { Item1: var v, Item2: { } e, Item3: { } other })
        {
            var active = CurrentTile;
            if (active is null || active.Variant != v)
            {
                otherLine = F(other, ChangedName(e));
                lines.Add(otherLine);
            }
        }

        // Ordinal deduplication shows a text once even when two sources produce it. Only the first
        // two distinct lines are displayed. Example: four distinct lines show two, and the panel
        // tooltip lists all four.
        var distinct = lines.Distinct(StringComparer.Ordinal).ToArray();
        var show = distinct.Take(2).ToArray();
        // A jump line counts as shown only if it survived the two-line cut. A line pushed past the
        // cut appears only in the tooltip and gets no link.
        var wideShown = wideLine is not null && show.Contains(wideLine, StringComparer.Ordinal);
        var otherShown = otherLine is not null && show.Contains(otherLine, StringComparer.Ordinal);

        // The two jumps have dedicated lines, so the warning panel never
        // repeats them.
        SetMessageLine(LabelEditorWarningText, string.Join(Environment.NewLine, show.Where(l => !((wideShown && l == wideLine) || (otherShown && l == otherLine)))));
        SetMessageLine(WideNumberText, wideShown ? wideLine : null);
        SetMessageLine(OtherStopText, otherShown ? otherLine : null);
        ToolTipService.SetToolTip(MessagePanel, distinct.Length > show.Length ? string.Join(Environment.NewLine, distinct) : null);
        MessagePanel.Visibility = distinct.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The wide link appears only while the current tile's samples still include that number.
        SetShowLink(ShowWideLink, wideShown && CurrentTile?.Samples.Any(s => string.Equals(s.Number, _wideNumber, StringComparison.Ordinal)) == true ? wideLine : null);
        SetShowLink(ShowOtherLink, otherShown ? otherLine : null);
        // Assistive technology gets every distinct line on the canvas, not just the two displayed.
        AutomationProperties.SetFullDescription(LabelEditorCanvas, string.Join(" ", distinct));

        // The scene's notices. Hidden variants that carry edits are recited by name.
        var notices = new List<string>();
        // Like the no-QR notice below, hidden-variant notices wait until no search is running.
        if (_session != null && !_searching)
        {
            var hidden = new List<string>();
            foreach (var variant in LabelVariantKey.All)
            {
                // A variant counts as hidden when the draft holds edits for it but no tile shows
                // it.
                if (_session.Draft.HasEditsFor(variant) && !_tiles.Any(t => t.Variant == variant))
                    hidden.Add(VariantCatalog.Title(variant, T));
            }

            if (hidden.Count > 0) notices.Add(F("LabelEditor_WarnHiddenVariants", string.Join("; ", hidden)));
        }

        // "No QR printed" is only stated once the search has finished.
        if (_ctx?.QrPrinted == true && !_searching && _tiles.Count > 0 && !_tiles.Any(t => t.Variant.HasQr))
            notices.Add(T("LabelEditor_WarnNoQr"));
        var notice = notices.Count > 0 ? string.Join(Environment.NewLine, notices) : null;
        // New notice text clears the closed marker so the bar reopens. Unchanged text keeps a bar
        // the operator closed shut across repeated updates.
        if (!string.Equals(notice, _noticeText, StringComparison.Ordinal))
        {
            _noticeText = notice;
            _noticeClosedText = null;
        }

        // The bar is open only when there is notice text and that exact text was not the one
        // closed.
        var noticeOpen = _noticeText is not null && !string.Equals(_noticeText, _noticeClosedText, StringComparison.Ordinal);
        if (noticeOpen) NoticeBar.Message = _noticeText;
        SetBar(NoticeBar, noticeOpen);
    }

    /// <summary>
    /// Element names outside the table get the number wording.
    /// </summary>
    private static string ChangedName(LabelElement element) => T(element.Name switch
    {
        "date" => "MainWindow_LabelEditorChangedDate",
        "qr" => "MainWindow_LabelEditorChangedQr",
        "site" => "MainWindow_LabelEditorChangedSite",
        _ => "MainWindow_LabelEditorChangedNumber",
    });

    /// <summary>
    /// Null and empty both collapse the line, so callers pass null to hide it.
    /// </summary>
    private static void SetMessageLine(TextBlock line, string text)
    {
        line.Text = text ?? string.Empty;
        line.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A null line hides the link. Otherwise the link's help text repeats the warning it jumps for.
    /// </summary>
    private static void SetShowLink(HyperlinkButton link, string line)
    {
        link.Visibility = line is null ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetHelpText(link, line ?? string.Empty);
    }

    // Shows the sample the wide-number warning names.
    private void ShowWideLink_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during a gesture, while the question strip shows, or while a save waits.
        if (_gesture is not null || QuestionOpen) return;
        if (_wideNumber is { } number) ShowSample(number);
    }

    private void ShowOtherLink_Click(object sender, RoutedEventArgs e)
    {
        if (_gesture is not null || QuestionOpen) return;
        // Selects the first tile with the other variant. With no such tile the click does nothing.
        if (_otherStop is not { Item1: var variant }) return;
        for (var index = 0; index < _tiles.Count; index++)
        {
            if (_tiles[index].Variant == variant)
            {
                SelectTile(index);
                return;
            }
        }
    }

    /// <summary>
    /// IsOpen and Visibility are kept in step, so one call either opens the bar or fully hides it.
    /// </summary>
    private static void SetBar(InfoBar bar, bool open)
    {
        bar.IsOpen = open;
        bar.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PrinterBar_CloseButtonClick(InfoBar sender, object args)
    {
        // The flag keeps the printer bar closed while the mismatch remains. UpdateBars also
        // refreshes the scanner bar.
        _printerBarClosed = true;
        UpdateBars();
    }

    private void NoticeBar_CloseButtonClick(InfoBar sender, object args)
    {
        // Remembers which text was closed, so UpdateWarnings keeps the bar shut until the notice
        // text changes.
        _noticeClosedText = _noticeText;
        SetBar(NoticeBar, false);
    }

    /// <summary>
    /// Cancels any earlier check and clears the wide sample first, so an old result is dropped even
    /// when no new check starts. A check starts only when the current variant has edits.
    /// </summary>
    private void ScheduleSampleCheck()
    {
        _checkCts?.Cancel();
        _checkCts?.Dispose();
        _wideNumber = null;
        if (_ctx is null || _session is null || CurrentTile is not { } tile || !_session.Draft.HasEditsFor(tile.Variant)) return;
        // Linked to _life, so the cancel in Finish also stops the check.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _checkCts = cts;
        var draft = _session.Draft;
        var current = (CurrentSample?.Number);
        var qr = tile.Variant.HasQr;
        // Candidates are the tile's samples, then its numbers, deduplicated, minus the sample on
        // screen, capped at 12 renders. ToArray builds the requests here on the UI thread from the
        // captured draft, so later edits do not change what the worker renders.
        var requests = tile.Samples.Select(s => s.Number)
            .Concat(tile.Numbers)
            .Distinct(StringComparer.Ordinal)
            .Where(n => !string.Equals(n, current, StringComparison.Ordinal))
            .Take(12)
            .Select(n => BuildRequest(new(n, qr), draft))
            .ToArray();
        var variantKey = tile.Variant.ToString();
        var print = _ctx.Print;
        // Renders on a worker thread. The first preview of the same variant with an edited,
        // clamped element ends the scan, and its number goes back through the dispatcher queue.
        Task.Run(() =>
        {
            foreach (var r in requests)
            {
                if (cts.IsCancellationRequested) return;
                var preview = print.RenderLabelPreview(r);
                // Null previews and previews resolved to another variant are skipped.
                if (preview == null || !string.Equals(preview.VariantKey, variantKey, StringComparison.Ordinal)) continue;
                if (preview.Elements.Any(e => e.Edited && e.Clamp is not null))
                {
                    var number = r.Number;
                    _dq.TryEnqueue(() =>
                    {
                        // Checked again on the UI thread, because a newer check may have cancelled
                        // this one while the callback was queued.
                        if (cts.IsCancellationRequested) return;
                        _wideNumber = number;
                        UpdateWarnings();
                    });
                    return;
                }
            }
        }, cts.Token);
    }

    private void UpdateNotes()
    {
        if (_ctx is null) return;
        var notes = new List<string>(2);
        // In GDI fallback mode, ModeReason "fallback" picks the fallback note and any other reason
        // picks the GDI note.
        if (_ctx.Mode == PrintSpeedMode.Windows) notes.Add(string.Equals(_ctx.ModeReason, "fallback", StringComparison.Ordinal) ? T("LabelEditor_NoteFallback") : T("LabelEditor_NoteGdi"));
        if (_ctx.Landscape || _ctx.Rotate180) notes.Add(T("LabelEditor_NoteRotated"));
        NoteText.Text = string.Join(" ", notes);
        NoteText.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateBars()
    {
        if (_session is null || _ctx is null) return;
        // The printer bar shows only when the draft's frame belongs to another printer and the
        // operator has not closed the bar.
        var mismatch = _session.Draft.IsFrameForOtherPrinter(_ctx.PrinterName);
        SetBar(PrinterBar, mismatch && !_printerBarClosed);
        SetBar(ScannerBar, _scannerShown);
    }

    private void UpdateBottom()
    {
        if (_session is null) return;
        UndoButton.IsEnabled = _session.CanUndo;
        RedoButton.IsEnabled = _session.CanRedo;
        // An informational status is dropped once the flow reaches the test step. An error status
        // stays until it is replaced.
        if (_status is not null && !_statusError && CurrentStep == 2) _status = null;
        StatusText.Text = _status ?? string.Empty;
        StatusText.Visibility = string.IsNullOrEmpty(_status) ? Visibility.Collapsed : Visibility.Visible;
        // A result or save error can be longer than the one status line — it is
        // one truncated line, with its whole text behind hover.
        ToolTipService.SetToolTip(StatusText, string.IsNullOrEmpty(_status) ? null : _status);
        // Errors use the critical fill brush and other statuses the secondary text brush.
        StatusText.Foreground = _statusError
            ? ThemeBrush("SystemFillColorCriticalBrush")
            : ThemeBrush("TextFillColorSecondaryBrush");
        UpdateStep();
    }

    private void UpdateStep()
    {
        if (_session is null) return;
        var step = CurrentStep;
        // Steps 2 and 3 have fixed prompts. Step 1 names the selected element, or the whole label
        // when nothing is selected or the name is unknown.
        var key = step switch
        {
            2 => "LabelEditor_StepTest",
            3 => "LabelEditor_StepSave",
            _ => _selected?.Name switch
            {
                "number" => "LabelEditor_StepNumber",
                "date" => "LabelEditor_StepDate",
                "qr" => "LabelEditor_StepQr",
                "site" => "LabelEditor_StepSite",
                _ => "LabelEditor_StepWhole",
            },
        };
        // Text is set only when the key changes, so repeated calls leave the block alone.
        if (!string.Equals(key, _stepKey, StringComparison.Ordinal))
        {
            _stepKey = key;
            StepText.Text = T(key);
        }

        // The highlighted button is the one the operator should touch
        // next; the other stays a normal secondary button beside it.
        SetAccent(LabelEditorTestPrintButton, step == 2);
        SetAccent(LabelEditorApplyButton, step == 3);
        // Save needs unsaved changes, and both buttons lock while a save waits.
        LabelEditorApplyButton.IsEnabled = _session.IsDirty && !_saving;
        LabelEditorTestPrintButton.IsEnabled = !_saving;
    }

    /// <summary>
    /// Step 1 means no unsaved changes, step 2 means changed since the last test print, and step 3
    /// means the draft matches what was tested. A draft matches by equal revision or by
    /// EditorSession.SameSet against the tested draft, so returning to a tested set restores step
    /// 3. Example: test at revision 7, edit to 8 gives step 2, undo back to the tested set gives
    /// step 3.
    /// </summary>
    private int CurrentStep
    {
        get
        {
            if (_session is null || !_session.IsDirty) return 1;
            var revision = _testedRevision;
            if ((revision is not null && revision == _session.Revision)
                || (_testedDraft is not null && EditorSession.SameSet(_testedDraft, _session.Draft)))
                return 3;
            return 2;
        }
    }

    /// Accent vs plain for the two footer actions: a WinUI Button is accent
    /// purely by its Style, so switching is a resource assignment.
    private static void SetAccent(Button button, bool accent)
    {
        // A missing resource leaves the button as it is. The style is assigned only when it
        // differs from the current one.
        var key = accent ? "AccentButtonStyle" : "DefaultButtonStyle";
        if (Application.Current.Resources.TryGetValue(key, out var value)
            && value is Style style
            && !ReferenceEquals(button.Style, style))
            button.Style = style;
    }

    /// <summary>
    /// Each status change refreshes undo and redo, the status line and the step prompt.
    /// </summary>
    private void SetStatus(string text, bool error)
    {
        _status = text;
        _statusError = error;
        UpdateBottom();
    }

    /// <summary>
    /// Reads live key state for the current thread, so modifiers are checked when the event is
    /// handled.
    /// </summary>
    private static bool IsKeyDown(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Arrows nudge the selection with Control and Shift passed along, PageUp and PageDown step its
    /// size, and Delete resets it. Only these keys are marked handled; all others keep routing.
    /// </summary>
    private void Canvas_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        var control = IsKeyDown(VirtualKey.Control);
        var shift = IsKeyDown(VirtualKey.Shift);
        switch (e.Key)
        {
            case VirtualKey.Left:
                Nudge(-1, 0, control, shift);
                break;
            case VirtualKey.Right:
                Nudge(1, 0, control, shift);
                break;
            case VirtualKey.Up:
                Nudge(0, -1, control, shift);
                break;
            case VirtualKey.Down:
                Nudge(0, 1, control, shift);
                break;
            case VirtualKey.PageUp:
                StepSizeOfSelected(1);
                break;
            case VirtualKey.PageDown:
                StepSizeOfSelected(-1);
                break;
            case VirtualKey.Delete:
                ResetSelected();
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    /// Window-scope keys, tunnelled on the scene root: Enter, Space, Esc and
    /// Ctrl+Z/Y reach the scene even while the canvas holds focus.
    private void Root_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // One tick value serves both the burst window and the Space rule.
        var ticks = Environment.TickCount64;
        var control = IsKeyDown(VirtualKey.Control);
        var menu = IsKeyDown(VirtualKey.Menu);
        var repeat = e.KeyStatus.WasKeyDown;
        var win = IsKeyDown(VirtualKey.LeftWindows) || IsKeyDown(VirtualKey.RightWindows);
        // Key repeats are skipped, so a held key is not fast typing. Each qualifying key time
        // joins _typing, times more than 300 ms older than it are dropped, and four or more left
        // count as a burst. Example: keys at 0, 90, 180 and 270 ms keep four entries and show the
        // bar.
        if (!repeat && HotKeyPolicy.InterferesWithScanner((uint)e.Key, control, menu, IsKeyDown(VirtualKey.Shift), win))
        {
            _typing.Enqueue(ticks);
            while (_typing.Count > 0 && ticks - _typing.Peek() > 300) _typing.Dequeue();
            // Fewer than four keys still extend the timer while the bar is already up.
            if (_typing.Count >= 4) ShowScannerBar();
            else if (_scannerShown) RestartScannerTimer();
            // Back, Tab, Enter and Space do not count as characters for the Space rule below.
            if (e.Key is not (VirtualKey.Back or VirtualKey.Tab or VirtualKey.Enter or VirtualKey.Space)) _lastCharacterKey = ticks;
        }

        switch (e.Key)
        {
            case VirtualKey.Enter:
                // Enter is swallowed, so it never saves or cancels.
                e.Handled = true;
                break;
            case VirtualKey.Space:
                // A Space within 300 ms of the last typed character ends a
                // scanner burst; it is swallowed so it cannot click a focused
                // button.
                if (!repeat) _spaceSwallowed = !control && !menu && _lastCharacterKey != 0 && ticks - _lastCharacterKey <= 300;
                if (_spaceSwallowed) e.Handled = true;
                break;
            case VirtualKey.Escape:
                e.Handled = true;
                Escape();
                break;
            case VirtualKey.Z:
                // Ctrl+Shift+Z redoes, the same as Ctrl+Y.
                if (!control) break;
                e.Handled = true;
                if (IsKeyDown(VirtualKey.Shift)) RedoStep();
                else UndoStep();
                break;
            case VirtualKey.Y:
                if (!control) break;
                e.Handled = true;
                RedoStep();
                break;
        }
    }

    private void Root_PreviewKeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter ends here exactly as it began here, so it never reaches the
        // focused canvas or a button.
        if (e.Key == VirtualKey.Enter) { e.Handled = true; return; }
        // Space key-up is swallowed exactly when its key-down was. The flag then resets for the
        // next press.
        if (e.Key != VirtualKey.Space) return;
        if (_spaceSwallowed) e.Handled = true;
        _spaceSwallowed = false;
    }

    private void ShowScannerBar()
    {
        // Each burst restarts the timer, and the bars refresh only when the bar first appears.
        RestartScannerTimer();
        if (_scannerShown) return;
        _scannerShown = true;
        UpdateBars();
    }

    private void RestartScannerTimer()
    {
        // Created once and reused; when the one-shot 10000 ms interval elapses, the tick hides the
        // scanner bar.
        if (_scannerTimer is null)
        {
            _scannerTimer = _dq.CreateTimer();
            _scannerTimer.Interval = TimeSpan.FromMilliseconds(10000);
            _scannerTimer.IsRepeating = false;
            _scannerTimer.Tick += (_, _) => { _scannerShown = false; UpdateBars(); };
        }
        // Stop followed by Start restarts the full interval.
        _scannerTimer.Stop();
        _scannerTimer.Start();
    }

    internal void Escape()
    {
        // Each press unwinds one layer: the question strip, then a started gesture, then the
        // selection, and only then the close request.
        if (_question != QuestionKind.None)
        {
            HideQuestion();
            return;
        }

        if (_gesture is { Started: true })
        {
            GestureEnd(commit: false);
            ReleaseCapture();
            return;
        }

        if (_selected is not null)
        {
            Select(null);
            return;
        }

        RequestCancel();
    }

    private void ScannerCloseButton_Click(object sender, RoutedEventArgs e) => RequestCancel();

    private async void TestPrintButton_Click(object sender, RoutedEventArgs e) => await TestPrintAsync();

    private void CancelButton_Click(object sender, RoutedEventArgs e) => RequestCancel();

    private async void SaveButton_Click(object sender, RoutedEventArgs e) => await RequestSaveAsync();

    // The X button and Esc both land here.
    internal void RequestCancel()
    {
        // Closing is ignored while a save waits to settle.
        if (_saving) return;

        // An open gesture is ended with cancel true before the question or the close.
        if (_gesture is not null) GestureEnd(commit: false);

        // An unsaved session asks before it throws the work away.
        // A session with nothing in it closes at once.
        if (_session?.IsDirty == true) ShowQuestion();
        else Finish(save: false);
    }

    /// Waits up to three seconds for pending work to settle, then saves and
    /// closes. Reached from the Save button and the question panel's Save.
    internal async Task RequestSaveAsync()
    {
        // Guards against re-entry: a second Save during the wait, or one after Finish, returns at
        // once.
        if (_session is null || _saving || _done.Task.IsCompleted) return;

        if (_gesture is not null) GestureEnd(commit: false);

        if (!IsSettled)
        {
            // _saving locks the footer buttons through UpdateStep and makes QuestionOpen true for
            // the wait.
            _saving = true;
            UpdateStep();
            try
            {
                var waited = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 30 ms. After 3000 ms, or when _life is cancelled, it goes on to save
                // whatever state exists.
                while (!IsSettled && waited.ElapsedMilliseconds < 3000 && !_life.IsCancellationRequested)
                    await Task.Delay(30);
            }
            finally
            {
                _saving = false;
            }
        }

        Finish(save: true);
    }

    /// No variant work is busy or waiting for a retry, and either no settle is
    /// queued or the renderer is idle.
    private bool IsSettled
        => !_othersBusy && _othersRetry is null && ((_settle is null && !_settleFrame) || (!_renderBusy && !_renderPending));

    /// <summary>
    /// True while the question strip shows or a save waits, which blocks the jump links.
    /// </summary>
    private bool QuestionOpen => _question != QuestionKind.None || _saving;

    /// <summary>
    /// Swaps the footer for the question strip and puts focus on Save.
    /// </summary>
    private void ShowQuestion()
    {
        _question = QuestionKind.Save;
        QuestionText.Text = T("LabelEditor_ConfirmTitle");
        QuestionYesButton.Content = T("LabelEditor_ConfirmSave");
        QuestionNoButton.Content = T("LabelEditor_ConfirmDiscard");
        QuestionBackButton.Content = T("LabelEditor_ConfirmBack");
        BottomBar.Visibility = Visibility.Collapsed;
        QuestionBar.Visibility = Visibility.Visible;
        QuestionYesButton.Focus(FocusState.Programmatic);
    }

    private void HideQuestion()
    {
        _question = QuestionKind.None;
        QuestionBar.Visibility = Visibility.Collapsed;
        BottomBar.Visibility = Visibility.Visible;
        // Focus returns to the canvas so its arrow, page and Delete keys work again.
        LabelEditorCanvas.Focus(FocusState.Programmatic);
    }

    private async void QuestionYesButton_Click(object sender, RoutedEventArgs e)
    {
        // The question is hidden first, so the normal footer with its locked buttons shows during
        // the wait.
        HideQuestion();
        await RequestSaveAsync();
    }

    private void QuestionNoButton_Click(object sender, RoutedEventArgs e) => Finish(save: false);

    private void QuestionBackButton_Click(object sender, RoutedEventArgs e) => HideQuestion();

    /// The one exit: cancels everything in flight and completes with the
    /// saved layouts, or null when nothing is saved.
    private void Finish(bool save)
    {
        // Runs only once; calls after _done completes return. Cancelling _life also reaches the
        // linked sample check.
        if (_done.Task.IsCompleted) return;
        _life.Cancel();
        _searchCts?.Cancel();
        _thumbCts?.Cancel();
        _checkCts?.Cancel();
        _othersCts?.Cancel();
        _scannerTimer?.Stop();

        LabelLayoutSettings saved = null;
        // Save returns the layouts with this set's draft applied. Discard, or a missing context or
        // session, completes with null.
        if (save && _ctx is not null && _session is not null)
            saved = _ctx.Layouts.With(_session.SetKey, _session.Draft);

        _done.TrySetResult(saved);
    }

    private void LogEditor(string action, LabelSet draft)
    {
        // Skipped when diagnostics are off. label_edits applies the draft to the layouts again to
        // count edit marks for the current printer.
        if (!DiagLog.Enabled || _ctx is null) return;
        DiagLog.Event("UI.LABEL_EDITOR", new DiagFields()
            .Add("action", action)
            .Add("set", _ctx.SetKey)
            .Add("sets", _ctx.Layouts.Sets.Count)
            .Add("edits", draft.Edits.Count)
            .Add("frame", draft.Frame.ToText())
            .Add("label_edits", (int)_ctx.Layouts.With(_ctx.SetKey, draft).EditMarks(_ctx.SetKey, _ctx.PrinterName)));
    }
}
