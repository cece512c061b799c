/*
 * Keeps the label-editing part of the main window in step with the print settings and the window
 * frame. The editor hint row is rebuilt from the layout set stored under the current settings key.
 * Saving an editor result first compares the old and new set for usage notes, then replaces the
 * layouts and writes settings at once. Opening the editor grows the window and narrows the drag
 * area, closing restores both, and height fitting is deferred in between. Visibility and size
 * changes funnel into one queued height fit per batch, and a license-loss dialog polls on a timer
 * and on window activation until it is detached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Pickers;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.Usage;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using pridevio.Licensing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;

namespace pridevio;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the hint from the set found under the key for the current settings; with no set or no
    /// changes the plain hint is shown. For example, a set with a nonzero X offset and a QR edit in
    /// any variant gives the changed hint filled with the shift and QR phrases joined by a comma.
    /// </summary>
    void UpdateLabelEditorRow()
    {
        if (LabelEditorHint == null || _printService == null) return;

        var settings = _printService.Settings;
        var set = settings.LabelLayouts.Find(LabelLayoutSettings.KeyFor(settings));

        var parts = new List<string>(6);
        if (set != null)
        {
            // An offset on either axis counts as a shift; the scale counts as a size change only
            // when it differs from 100 percent.
            if (set.Frame.DxTenthMm != 0 || set.Frame.DyTenthMm != 0)
                parts.Add(GetString("MainWindow_LabelEditorChangedShift"));
            if (set.Frame.ScalePercent != 100)
                parts.Add(GetString("MainWindow_LabelEditorChangedSize"));
            var elements = new[]
            {
                (LabelElement.Number, "MainWindow_LabelEditorChangedNumber"),
                (LabelElement.Date, "MainWindow_LabelEditorChangedDate"),
                (LabelElement.Qr, "MainWindow_LabelEditorChangedQr"),
                (LabelElement.Site, "MainWindow_LabelEditorChangedSite"),
            };
            foreach (var (element, key) in elements)
            {
                // An element counts as changed when any one label variant has an edit for it.
                bool changed = LabelVariantKey.All.Any(v => set.FindEdit(v, element) != null);
                if (changed) parts.Add(GetString(key));
            }
        }

        LabelEditorHint.Text = parts.Count == 0
            ? GetString("MainWindow_LabelEditorHint")
            : FormatString("MainWindow_LabelEditorChangedHint", string.Join(", ", parts));

        // The printer line shows only when a set exists and reports its frame as made for a
        // printer other than the selected one; otherwise its text is cleared and it collapses.
        bool otherPrinter = set?.IsFrameForOtherPrinter(settings.PrinterName) == true;
        LabelEditorPrinterHint.Text = otherPrinter
            ? FormatString("MainWindow_LabelEditorPrinterHint", set!.PrinterName)
            : string.Empty;
        LabelEditorPrinterHint.Visibility = otherPrinter ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LabelEditorButton_Click(object sender, RoutedEventArgs e)
    {
        // Без лицензии кнопка отвечает окном о лицензии.
        if (!EnsureLicensedOrShowMessage()) return;
        await ShowLabelEditor();
    }

    private void SaveLabelEditorResult(string setKey, LabelLayoutSettings result)
    {
        var settings = _printService.Settings;
        // The old set has to be read before settings.LabelLayouts is replaced below, or both sides
        // of the comparison would come from the result. A missing set on either side counts as the
        // identity frame.
        var before = settings.LabelLayouts.Find(setKey);
        var after = result.Find(setKey);
        var frameBefore = before?.Frame ?? LabelFrame.Identity;
        var frameAfter = after?.Frame ?? LabelFrame.Identity;
        NoteSettingChange(UsageRegistry.LabelShiftX, frameBefore.DxTenthMm, frameAfter.DxTenthMm);
        NoteSettingChange(UsageRegistry.LabelShiftY, frameBefore.DyTenthMm, frameAfter.DyTenthMm);
        NoteSettingChange(UsageRegistry.LabelScale, frameBefore.ScalePercent, frameAfter.ScalePercent);
        // Edits are noted apart from the frame values, and only when the two sets differ in their
        // edits.
        if (!LabelSet.SameEdits(before, after))
            UsageTouched.Note(_settingsService.Settings, UsageRegistry.LabelEdits);
        settings.LabelLayouts = result;
        // Редактор — пользовательское действие: пишем на диск сразу.
        SaveSettings();
        // Passes the saved set itself so the log does not look it up again.
        LogLabelEditor("save", setKey, result, after, settings.PrinterName);
    }

    static void LogLabelEditor(string action, string setKey, LabelLayoutSettings layouts,
        LabelSet? saved, string printerName)
    {
        // Returns before building any fields when diagnostics are off.
        if (!DiagLog.Enabled) return;
        // Falls back to looking the set up by key; if it is still missing, zero edits and the
        // identity frame are logged.
        var set = saved ?? layouts.Find(setKey);
        DiagLog.Event("UI.LABEL_EDITOR", new DiagFields()
            .Add("action", action)
            .Add("set", setKey)
            .Add("sets", layouts.Sets.Count)
            .Add("edits", set?.Edits.Count ?? 0)
            .Add("frame", (set?.Frame ?? LabelFrame.Identity).ToText())
            .Add("label_edits", (int)layouts.EditMarks(setKey, printerName)));
    }

    // Высота системной полосы заголовка в экранных (эффективных) пикселях;
    // если её не узнать — 32.
    double CaptionHeightEpx()
    {
        try
        {
            // The title bar height is in physical pixels and is divided by the rasterization
            // scale: 48 px at scale 1.5 gives 32 epx. A zero height or scale, or any exception,
            // falls through to 32.
            double scale = Content?.XamlRoot?.RasterizationScale ?? 1.0;
            int hPx = GetAppWindow()?.TitleBar?.Height ?? 0;
            if (hPx > 0 && scale > 0) return hPx / scale;
        }
        catch (Exception)
        {
        }
        return 32;
    }

    // На время редактирования область перетаскивания занимает только высоту
    // системного заголовка, а ссылки и действия шапки не принимают нажатий.
    void SetLabelEditorChrome(bool open, double captionEpx)
    {
        try
        {
            if (TitleBarDragRegion != null)
            {
                if (open)
                {
                    // MinHeight drops to zero first so the fixed caption height can be smaller
                    // than the usual 48.
                    TitleBarDragRegion.MinHeight = 0;
                    TitleBarDragRegion.Height = captionEpx;
                    TitleBarDragRegion.VerticalAlignment = VerticalAlignment.Top;
                }
                else
                {
                    // Clearing the local height lets the region size from its layout again, with
                    // the usual minimum of 48.
                    TitleBarDragRegion.ClearValue(FrameworkElement.HeightProperty);
                    TitleBarDragRegion.MinHeight = 48;
                    TitleBarDragRegion.VerticalAlignment = VerticalAlignment.Stretch;
                }
            }

            foreach (var element in new UIElement[] { CheckUpdateLink, WebsiteLink, HeaderActionsPanel })
            {
                // Hit testing follows the open flag, so closing the editor always re-enables the
                // links and actions.
                if (element != null) element.IsHitTestVisible = !open;
            }
        }
        catch (Exception)
        {
        }
    }

    // Редактору нужно окно выше базового, и только на его время. Высота не
    // больше рабочей области монитора; если низ окна уходит за неё, окно
    // поднимается. Прежний прямоугольник запоминается для возврата.
    void GrowWindowForLabelEditor()
    {
        // Cleared first, so any early return leaves nothing for the restore step to apply.
        _labelEditorRestoreBounds = null;
        try
        {
            var appWindow = GetAppWindow();
            // Only a restored overlapped window is resized; maximized, minimized or other
            // presenters keep their size.
            if (appWindow?.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Restored }
                || Content?.XamlRoot is not { } root)
                return;

            double current = root.Size.Height;
            // Content narrower than 760 epx asks for 860 epx of height, wider content for 640.
            double target = root.Size.Width < 760
                ? 860
                : 640;
            if (current <= 0 || current >= target) return;

            var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
            if (display == null) return;

            var work = LabelEditorWorkArea(display.WorkArea);
            double scale = root.RasterizationScale > 0 ? root.RasterizationScale : 1;
            var size = appWindow.Size;
            var position = appWindow.Position;

            // The height gap in epx is converted to physical pixels and capped by the work area.
            // Example: current 600, target 860, scale 1.5 adds 390 px, so a 900 px window would
            // become 1290 but is capped at a 1040 px work area.
            int height = Math.Min(size.Height + (int)Math.Round((target - current) * scale), work.Height);
            // When the cap leaves the window no taller than now, nothing moves and no rectangle is
            // stored.
            if (height <= size.Height) return;

            // Stored only once a resize is certain, so a later restore happens only after a real
            // grow.
            _labelEditorRestoreBounds = new RectInt32(position.X, position.Y, size.Width, size.Height);
            // The top stays put unless the new bottom would pass the work-area bottom; then it
            // moves up, never above the work-area top. With a 0..1040 work area and height 1040,
            // top becomes 0.
            int top = Math.Clamp(position.Y, work.Y, Math.Max(work.Y, work.Y + work.Height - height));
            appWindow.MoveAndResize(new RectInt32(position.X, top, size.Width, height));
        }
        catch (Exception)
        {
            // A failure after the rectangle was stored drops it, so closing does not move the
            // window to bounds it may never have left.
            _labelEditorRestoreBounds = null;
        }
    }

    // Закрытие редактора возвращает прежние верхний край и высоту окна;
    // позиция по горизонтали и ширина остаются текущими. Если окно не в
    // обычном состоянии, прежний прямоугольник не используется.
    void RestoreWindowAfterLabelEditor()
    {
        if (_labelEditorRestoreBounds is not { } old) return;
        // The rectangle is consumed once and cleared before the state check, so a window that is
        // no longer restored loses it.
        _labelEditorRestoreBounds = null;

        try
        {
            var appWindow = GetAppWindow();
            if (appWindow?.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Restored })
                return;

            // Only the old top and height come back; the current X and width are kept.
            appWindow.MoveAndResize(new RectInt32(
                appWindow.Position.X,
                old.Y,
                appWindow.Size.Width,
                old.Height));
        }
        catch (Exception)
        {
        }
    }

    bool LabelEditorUsesBackdrop() =>
        SystemBackdrop is MicaBackdrop
        && ((Panel)MainGrid).Background is SolidColorBrush { Color.A: 0 };

    RectInt32 LabelEditorWorkArea(RectInt32 workArea)
    {
        return workArea;
    }

    // Раскладка строки управления: статус, кнопка пуска, профиль и
    // дополнительные источники.
    void PlaceControlRow()
    {
        // Status sits on row 1 across all three columns and starts collapsed; row 3 holds the
        // start button, profile panel and extra sources in columns 0, 1 and 2.
        Grid.SetRow(StatusTextBlock, 1);
        Grid.SetColumn(StatusTextBlock, 0);
        Grid.SetColumnSpan(StatusTextBlock, 3);
        StatusTextBlock.VerticalAlignment = VerticalAlignment.Center;
        StatusTextBlock.Margin = new Thickness(0, 0, 0, 2);
        StatusTextBlock.Visibility = Visibility.Collapsed;

        Grid.SetRow(StartStopButton, 3);
        Grid.SetColumn(StartStopButton, 0);
        StartStopButton.HorizontalAlignment = HorizontalAlignment.Left;
        StartStopButton.MinWidth = 128;
        StartStopButton.Height = 34;
        StartStopButton.Margin = new Thickness(0);

        Grid.SetRow(HeaderProfilePanel, 3);
        Grid.SetColumn(HeaderProfilePanel, 1);
        Grid.SetColumnSpan(HeaderProfilePanel, 1);
        HeaderProfilePanel.Margin = new Thickness(8, 0, 0, 0);
        ProfileComboBox.Height = 34;
        var padding = ProfileComboBox.Padding;
        // Only the left padding changes, to 34; top and bottom keep their current values.
        ProfileComboBox.Padding = new Thickness(34, padding.Top, 0, padding.Bottom);

        if (ExtraSourcesRow != null)
        {
            Grid.SetRow(ExtraSourcesRow, 3);
            Grid.SetColumn(ExtraSourcesRow, 2);
            ExtraSourcesRow.Margin = new Thickness(8, 0, 0, 0);
        }
    }

    // Быстрый тумблер источника «avito» виден, только когда источник доступен
    // профилю; кнопка и значок дополнительных источников скрыты.
    void UpdateExtraSourcesQuick(ProfileType profile, IReadOnlyList<string> visibleIds,
        IReadOnlyList<string> enabledIds)
    {
        if (AvitoQuickBlock == null || AvitoQuickToggle == null
            || ExtraSourcesButton == null) return;

        // Ordinal comparison, so the id must match exactly, including case.
        bool show = visibleIds.Contains("avito", StringComparer.Ordinal);
        AvitoQuickBlock.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AvitoQuickBlock.MinWidth = 160;
        AvitoQuickBlock.Height = 34;
        // Clears the hover highlight when the block hides, so it does not reappear lit.
        if (!show) AvitoQuickHover.Opacity = 0;

        string label = GetString("MainWindow_AvitoQuickToggle");
        string tip = FormatString("MainWindow_ExtraSourcesNote",
            ExtraSourceRules.WithMark(ExtraSourceRules.MarkOf("avito") ?? string.Empty, "12"));
        AvitoQuickText.Text = label;
        // The toggle is on only when the block is shown and the source is enabled for the given
        // profile in the saved settings.
        AvitoQuickToggle.IsOn = show
            && ExtraSourceRules.IsEnabled(_settingsService.Settings.ExtraSources, profile, "avito");
        AutomationProperties.SetName(AvitoQuickToggle, label);
        AutomationProperties.SetHelpText(AvitoQuickToggle, tip);
        ToolTipService.SetToolTip(AvitoQuickBlock, tip);

        // Any open flyout is closed before its button collapses.
        if (ExtraSourcesFlyout?.IsOpen == true) ExtraSourcesFlyout.Hide();
        ExtraSourcesButton.Visibility = Visibility.Collapsed;
        ExtraSourcesButtonLabel.Text = GetString("MainWindow_ExtraSourcesTitle");
        ExtraSourcesBadge.Value = 0;
        ExtraSourcesBadge.Visibility = Visibility.Collapsed;
    }

    // Подсветка плашки при наведении. Клик по названию переключает тумблер;
    // клик по самому переключателю обрабатывает он сам.
    void AvitoQuickBlock_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (AvitoQuickHover != null) AvitoQuickHover.Opacity = 1;
    }

    void AvitoQuickBlock_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (AvitoQuickHover != null) AvitoQuickHover.Opacity = 0;
    }

    void AvitoQuickBlock_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // A disabled toggle also ignores taps on the surrounding block.
        if (AvitoQuickToggle == null || !AvitoQuickToggle.IsEnabled) return;
        // Клик по самому переключателю меняет его сам.
        for (var cur = e.OriginalSource as Microsoft.UI.Xaml.DependencyObject; cur != null;
             cur = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(cur))
        {
            if (ReferenceEquals(cur, AvitoQuickToggle)) return;
            if (ReferenceEquals(cur, AvitoQuickBlock)) break;
        }
        AvitoQuickToggle.IsOn = !AvitoQuickToggle.IsOn;
        // Marked handled so the tap does not route to ancestors.
        e.Handled = true;
    }

    /// <summary>
    /// Array order is the order the visible rows are placed in.
    /// </summary>
    Microsoft.UI.Xaml.FrameworkElement[] LabelRows() => new Microsoft.UI.Xaml.FrameworkElement[]
    {
        AcceptanceTimeRow, PrintOzonQrRow, IgnoreHyphenRow, PrintRangeRow,
        TsplDensityRow, LabelEditorRow, ShelfReminderRow,
    };

    // В широком окне видимые строки вкладки «Этикетка» идут двумя колонками
    // подряд, в узком — одной колонкой.
    void ApplyLabelRowsLayout(bool twoColumns)
    {
        if (LabelAppearancePanel == null || ShelfReminderRow == null) return;
        // Stored so the visibility callbacks relay out with the same column mode.
        _labelRowsTwoColumns = twoColumns;

        // The flag keeps repeated layout calls from stacking more callbacks on the same
        // properties.
        if (!_labelRowsWatched)
        {
            // Смена видимости строки перекладывает строки и пересчитывает высоту.
            _labelRowsWatched = true;
            foreach (var row in LabelRows())
                row.RegisterPropertyChangedCallback(Microsoft.UI.Xaml.UIElement.VisibilityProperty,
                    (_, _) => { ApplyLabelRowsLayout(_labelRowsTwoColumns); FitHeightAfterContentChange(); });

            // Поле своего размера и текст о заменённых клавишах тоже меняют высоту содержимого.
            ((Microsoft.UI.Xaml.DependencyObject)CustomSizeGrid)?.RegisterPropertyChangedCallback(
                Microsoft.UI.Xaml.UIElement.VisibilityProperty,
                (_, _) => FitHeightAfterContentChange());

            ((Microsoft.UI.Xaml.DependencyObject)HotkeysReplacedText)?.RegisterPropertyChangedCallback(
                Microsoft.UI.Xaml.UIElement.VisibilityProperty,
                (_, _) => FitHeightAfterContentChange());
        }

        LabelAppearancePanel.ColumnSpacing = 24;
        // Only two columns with the tight-gap flag use 8; every other case uses 12.
        PrintRangeRow.ColumnSpacing = !twoColumns ? 12
            : _printRangeTightGap ? 8
            : 12;

        // Visible rows fill cells in order; five visible rows in two columns land at (0,0), (0,1),
        // (1,0), (1,1) and (2,0).
        int col = 0;
        foreach (var row in LabelRows())
        {
            // Hidden rows take no cell, so the visible rows close up.
            if (row.Visibility != Visibility.Visible) continue;
            Grid.SetRow(row, twoColumns ? col / 2 : col);
            Grid.SetColumn(row, twoColumns ? col % 2 : 0);
            // In one column a row spans both grid columns.
            Grid.SetColumnSpan(row, twoColumns ? 1 : 2);
            col++;
        }
    }

    // Ставит карточку клавиш перед карточкой размера этикетки или после неё;
    // если порядок уже нужный, ничего не меняет.
    void OrderCardsForTab(bool hotkeysBeforeLabel)
    {
        if (ContentGrid == null || HotkeysCard == null || LabelSizeCard == null) return;
        try
        {
            // Move takes the hotkeys card out at its index and inserts it at the label card's
            // index, which puts it after the label card when it was before, and before it when it
            // was after.
            var children = ((Microsoft.UI.Xaml.Controls.Panel)ContentGrid).Children;
            int a = children.IndexOf(HotkeysCard), b = children.IndexOf(LabelSizeCard);
            // Skips when either card is not a child or the order already matches.
            if (a < 0 || b < 0 || (a < b) == hotkeysBeforeLabel) return;
            children.Move((uint)a, (uint)b);
        }
        catch (Exception)
        {
        }
    }

    // Одна подгонка высоты на пачку изменений содержимого; если очередь
    // диспетчера недоступна, флаг снимается сразу.
    void FitHeightAfterContentChange()
    {
        // Skipped while initializing or while a fit is already queued, so several changes in one
        // dispatcher pass give a single fit.
        if (_isInitializing || _contentFitQueued) return;
        _contentFitQueued = true;
        bool queued = false;
        try
        {
            queued = _ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // The flag is cleared before fitting, so changes made during the fit can queue
                // another one.
                _contentFitQueued = false;
                ScheduleAutoFitHeight(true);
            });
        }
        catch (Exception)
        {
        }
        // When the enqueue fails or throws, the flag is cleared so a later change can try again.
        if (!queued) _contentFitQueued = false;
    }

    // Пока окно тянут мышью, подгонка со сжатием ждёт отпускания кнопки.
    void ContentPart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The first layout, whose previous height is zero, and changes under 2 epx are ignored.
        if (e.PreviousSize.Height <= 0 || Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 2) return;
        // During a drag a fit without shrinking runs now, and the shrinking one waits for
        // FitHeightAfterSizeMove.
        if (_wndSubclass?.IsInSizeMove == true)
        {
            _fitAfterSizeMove = true;
            ScheduleAutoFitHeight(false);
            return;
        }
        FitHeightAfterContentChange();
    }

    /// <summary>
    /// Runs the remembered shrinking fit once; with nothing remembered it returns at once.
    /// </summary>
    void FitHeightAfterSizeMove()
    {
        if (!_fitAfterSizeMove) return;
        _fitAfterSizeMove = false;
        ScheduleAutoFitHeight(true);
    }

    // Пока открыт редактор или окно ещё не вернулось к прежнему размеру,
    // подгонка откладывается; запрос на сжатие запоминается.
    bool DeferAutoFitForLabelEditor(bool shrinkToContent)
    {
        // False lets the caller fit now; true tells it to skip, while the editor is open or a
        // rectangle still waits to be restored.
        if (!IsLabelEditorOpen && _labelEditorRestoreBounds == null) return false;
        // Only a shrink request is remembered; a grow-only request is dropped.
        if (shrinkToContent) _autoFitShrinkPending = true;
        return true;
    }

    void ResumeAutoFitAfterLabelEditor()
    {
        ScheduleAutoFitHeight(true);
    }

    IReadOnlyList<string> HotKeyCapParts(HotKeyInfo info)
    {
        // Missing info or key code 0 yields a single dash.
        if (info == null || info.KeyCode == 0u) return new[] { "—" };

        // Parts follow Ctrl, Alt, Shift, then the key: Ctrl and Shift with F5 give three parts.
        var parts = new List<string>(4);
        if (info.UseCtrl) parts.Add(GetString("Hotkey_Ctrl"));
        if (info.UseAlt) parts.Add(GetString("Hotkey_Alt"));
        if (info.UseShift) parts.Add(GetString("Hotkey_Shift"));
        parts.Add(GetKeyName(info.KeyCode));
        return parts;
    }

    void UpdateHotkeyFields(HotKeyInfo startStop, HotKeyInfo reprint)
    {
        if (HotkeyStartStopField == null || HotkeyReprintField == null || ConfigureHotkeysButtonText == null) return;

        ApplyHotkeyField(HotkeyStartStopField, HotkeyStartStopFieldText, HotkeyStartStopCaps,
            "MainWindow_HotkeyStartStopField", "MainWindow_HotkeyStartStopFieldTip", startStop);
        ApplyHotkeyField(HotkeyReprintField, HotkeyReprintFieldText, HotkeyReprintCaps,
            "MainWindow_HotkeyReprintField", "MainWindow_HotkeyReprintFieldTip", reprint);
        ConfigureHotkeysButtonText.Text = GetString("MainWindow_ChangeKeysButton");
        // The accessible name follows the visible button text.
        AutomationProperties.SetName(ConfigureHotkeysButton, ConfigureHotkeysButtonText.Text);
    }

    // Закрытая плашка уведомления не занимает места; открытие и закрытие
    // пересчитывают высоту окна.
    void InitNoticeBars()
    {
        foreach (var bar in new InfoBar[] { PrintPauseNoticeBar, TrialReminderBar, ExtraSourceHintBar })
        {
            // Visibility mirrors IsOpen at start and on every change, and size changes of a bar
            // enter the same fit path as content changes.
            bar.Visibility = bar.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            bar.SizeChanged += ContentPart_SizeChanged;
            bar.RegisterPropertyChangedCallback(InfoBar.IsOpenProperty, (sender, _) =>
            {
                if (sender is not InfoBar changed) return;
                changed.Visibility = changed.IsOpen ? Visibility.Visible : Visibility.Collapsed;
                FitHeightAfterContentChange();
            });
        }
    }

    void AttachLossDialog(ContentDialog dialog, TextBlock status, LicenseStateKind kind)
    {
        // Fields are reset for the new dialog, so state from an earlier one is not carried over.
        _lossDialog = dialog;
        _lossDialogStatus = status;
        _lossDialogOpened = false;
        _lossDialogClosingByLicense = false;
        // The wait starts from the dialog kind, the current license key, which may be null, the
        // tick count as start time, and the snapshot.
        _lossWait.Open(kind, _currentLicenseSnapshot?.License?.Key, Environment.TickCount64, _currentLicenseSnapshot);
        // The timer and activation polling start only once the dialog has opened.
        dialog.Opened += LossDialog_Opened;
    }

    void DetachLossDialog(ContentDialog dialog)
    {
        // A dialog that is not the attached one is ignored, so a stale dialog cannot tear down a
        // newer one's wait.
        if (!ReferenceEquals(_lossDialog, dialog)) return;
        dialog.Opened -= LossDialog_Opened;
        // The timer is only stopped; the next Opened starts the same instance again.
        _lossWaitTimer?.Stop();
        Activated -= LossDialog_WindowActivated;
        _lossWait.Close();
        _lossDialog = null;
        _lossDialogStatus = null;
        _lossDialogOpened = false;
    }

    void LossDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        if (!ReferenceEquals(sender, _lossDialog)) return;
        _lossDialogOpened = true;
        // Created on the first open and reused; each tick polls with the tag "timer".
        if (_lossWaitTimer == null)
        {
            _lossWaitTimer = base.DispatcherQueue.CreateTimer();
            _lossWaitTimer.Interval = Constants.License.LossWaitTick;
            _lossWaitTimer.IsRepeating = true;
            _lossWaitTimer.Tick += (_, _) => PollLicenseWhileBlocked("timer");
        }
        _lossWaitTimer.Start();
        // Removing before adding leaves exactly one activation handler after repeated opens.
        Activated -= LossDialog_WindowActivated;
        Activated += LossDialog_WindowActivated;
        UpdateLossDialogStatus();
        // Queued so the check against the current license snapshot runs after this handler
        // returns.
        _ = _ui.TryEnqueue(() => TryCloseLossDialogByLicense(_licenseService.Snapshot, "opened"));
    }

    void LossDialog_WindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any activation other than deactivation polls with the tag "focus".
        if (args.WindowActivationState == WindowActivationState.Deactivated) return;
        PollLicenseWhileBlocked("focus");
    }

    void OnLossDialogPayClicked()
    {
        // Records the pay click time and refreshes the status text.
        _lossWait.NotePayClicked(Environment.TickCount64);
        UpdateLossDialogStatus();
        // The conversion event is logged only when the wait state reports the license as
        // renewable.
        if (_lossWait.Renewable)
            LogDialog("license-conversion", "pay-wait", _lossWait.DialogKind.ToString());
    }
}
