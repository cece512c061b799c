/*
 * Fills the editor's texts and lays out its regions for the current window size. Below 760 pixels
 * of width, the side panel moves under the preview and the status message moves above the panel.
 * The panel's scroll height is capped so every control stays reachable. The position and size
 * controls are regridded from a column into rows. A print-mode change reloads the printer page and
 * then searches again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using pridevio.Models;
using pridevio.Services;
using static pridevio.Services.PrintService;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// Привязка и разводка интерфейса редактора. Основной код — в
/// LabelEditorView.xaml.cs. Разводка: превью слева, панель справа; на узком окне
/// превью сверху, панель снизу.
/// </summary>
public sealed partial class LabelEditorView
{
    /// <summary>
    /// The page is loaded first so that the search reads the refreshed printer state; if the editor
    /// closed meanwhile, no search is started.
    /// </summary>
    private async Task ApplyPrintModeAsync()
    {
        await LoadPrinterPageAsync();
        if (!_life.IsCancellationRequested)
            await SearchVariantsAsync(initial: false);
    }

    private void ApplyTexts()
    {
        if (_ctx is null)
            return;
        // Width and height go through LabelLayoutSettings with 40 and 30 as the second argument,
        // and the title shows the normalized values, not the raw context values.
        int width = LabelLayoutSettings.NormalizeDimensionMm(_ctx.WidthMm, 40);

        int height = LabelLayoutSettings.NormalizeDimensionMm(_ctx.HeightMm, 30);
        LabelEditorTitleText.Text = F("LabelEditor_Title", width, height)
            + (_ctx.Landscape ? ", " + T("LabelEditor_TitleLandscape") : string.Empty);
        VariantsHeaderText.Text = T("LabelEditor_VariantsHeader");
        TilesSearchingText.Text = T("LabelEditor_VariantsSearching");
        HelpTitleText.Text = T("LabelEditor_HelpTitle");
        Help1Text.Text = T("LabelEditor_Help1");
        Help2Text.Text = T("LabelEditor_Help2");
        Help3Text.Text = T("LabelEditor_Help3");
        Help4Text.Text = T("LabelEditor_Help4");
        PositionLabel.Text = T("LabelEditor_Position");
        SizeLabel.Text = T("LabelEditor_Size");
        ResetButton.Content = T("LabelEditor_Reset");
        AllVariantsCheck.Content = T("LabelEditor_AllVariants");
        ToolTipService.SetToolTip(AllVariantsCheck, T("LabelEditor_AllVariantsTip"));
        ShowWideLink.Content = T("LabelEditor_Show");
        ShowOtherLink.Content = T("LabelEditor_Show");
        TestPrintText.Text = T("LabelEditor_TestPrint");
        LabelEditorCancelButton.Content = T("LabelEditor_Cancel");
        LabelEditorApplyButton.Content = T("LabelEditor_Save");
        ScannerBar.Message = T("LabelEditor_ScannerBar");
        ScannerCloseButton.Content = T("LabelEditor_ScannerClose");
        PrinterBar.Message = T("LabelEditor_PrinterChanged");
        ResetShiftButton.Content = T("LabelEditor_ResetShift");
        SetNameAndTip(MoveLeftButton, "LabelEditor_MoveLeft");
        SetNameAndTip(MoveRightButton, "LabelEditor_MoveRight");
        SetNameAndTip(MoveUpButton, "LabelEditor_MoveUp");
        SetNameAndTip(MoveDownButton, "LabelEditor_MoveDown");
        SetNameAndTip(SmallerButton, "LabelEditor_Smaller");
        SetNameAndTip(LargerButton, "LabelEditor_Larger");
        SetNameAndTip(UndoButton, "LabelEditor_Undo");
        SetNameAndTip(RedoButton, "LabelEditor_Redo");
        SetNameAndTip(LabelEditorMoreButton, "LabelEditor_More");
        AutomationProperties.SetName(HelpButton, T("LabelEditor_HelpTitle"));
        AutomationProperties.SetName(LabelEditorTestPrintButton, T("LabelEditor_TestPrint"));
        AutomationProperties.SetName(LabelEditorCanvas, T("LabelEditor_CanvasA11yName"));
        AutomationProperties.SetName(ElementBar, T("LabelEditor_WhatHeader"));
    }

    // ------------------------------------------------- разводка

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        => ApplyLayout(e.NewSize.Width, e.NewSize.Height);

    private void ApplyLayout(double width, double height)
    {
        // At 800 pixels the panel takes a fixed 280 and the preview gets the remaining 520; at 700
        // the layout is narrow and the panel column collapses to zero.
        bool wide = width >= 760;
        _narrow = !wide;
        if (wide)
        {
            // Превью слева, панель справа фиксированной ширины: превью
            // занимает остальное, панель прокручивается по высоте.
            PanelColumn.Width = new GridLength(280);
            CanvasRow.Height = new GridLength(1, GridUnitType.Star);
            PanelRow.Height = new GridLength(0);
            Grid.SetColumnSpan(CanvasCard, 1);
            Grid.SetRow(PanelArea, 0);
            Grid.SetColumn(PanelArea, 1);
            Grid.SetColumnSpan(PanelArea, 1);
            PanelScrollRow.Height = new GridLength(1, GridUnitType.Star);
            PanelScroll.ClearValue(FrameworkElement.MaxHeightProperty);
        }
        else
        {
            // Превью сверху — на него приходится всё, что может не поместиться;
            // панель снизу растёт со своим содержимым, но прокручивается, чтобы
            // на невысоком окне все её элементы оставались доступными.
            PanelColumn.Width = new GridLength(0);
            CanvasRow.Height = new GridLength(1, GridUnitType.Star);
            PanelRow.Height = GridLength.Auto;
            Grid.SetColumnSpan(CanvasCard, 2);
            Grid.SetRow(PanelArea, 1);
            Grid.SetColumn(PanelArea, 0);
            Grid.SetColumnSpan(PanelArea, 2);
            PanelScrollRow.Height = GridLength.Auto;
        }

        // Padding is set before PlaceMessage because the narrow message margin is computed from
        // PanelCard.Padding.
        PanelCard.Padding = new Thickness(wide ? 16 : 12);
        PanelStack.Spacing = wide ? 12 : 8;
        PlaceMessage(wide);
        // This uses the height from the last layout pass; in wide mode it only clears the cap.
        FitNarrowPanel(BodyGrid.ActualHeight);
        LayoutControls(wide);

        // На узком окне блок снизу справа переставляется в отдельную строку
        // во всю ширину.
        bool belowCanvas = width < 760;
        // This is the same 760 threshold as wide, so the bottom-right block moves to its own
        // full-width row exactly when the window is narrow. Column span 4 in narrow mode covers
        // the whole row.
        Grid.SetRow(BottomRight, belowCanvas ? 1 : 0);
        Grid.SetColumn(BottomRight, belowCanvas ? 0 : 3);
        Grid.SetColumnSpan(BottomRight, belowCanvas ? 4 : 1);

        // Заголовок списка тоже уходит на невысоком окне — экран должен
        // показывать кадр целиком.
        double drop = wide ? 700 : 860;
        // A narrow window needs more height, 860 rather than 700, to keep the header. A 600 by 800
        // window hides it. The step text max width is width minus 72 but never below 120, so 400
        // gives 328 and 150 gives 120.
        VariantsHeaderText.Visibility = height >= drop ? Visibility.Visible : Visibility.Collapsed;
        // Строка шага не шире окна за вычетом полей.
        StepText.MaxWidth = Math.Max(120, width - 32 - 40);
    }

    /// <summary>
    /// На узком окне видно все элементы панели: её ленте задаётся максимум
    /// высоты с учётом строки состояния над ней — остальное прокручивается.
    /// </summary>
    private void FitNarrowPanel(double bodyHeight)
    {
        if (!_narrow)
        {
            PanelScroll.ClearValue(FrameworkElement.MaxHeightProperty);
            return;
        }

        // The negated comparison also returns for NaN, not only for zero or negative heights.
        if (!(bodyHeight > 0))
            return;
        double messageHeight = MessagePanel.Visibility == Visibility.Visible
            ? MessageHost.ActualHeight : 0;
        // Example: body 700, padding 12 and 12, row spacing 8, visible message 40 gives 700 − 24 −
        // 8 − 210 − 40 = 418. The message counts only when the panel is visible.
        double available = bodyHeight
            - BodyGrid.Padding.Top - BodyGrid.Padding.Bottom
            - BodyGrid.RowSpacing - 210 - messageHeight;
        // A very low window would make the result negative; the cap never drops below 96 pixels.
        PanelScroll.MaxHeight = Math.Max(96, available);
    }

    /// <summary>
    /// На широком окне строка состояния стоит внутри панели, на узком —
    /// в отдельном месте над ней.
    /// </summary>
    private void PlaceMessage(bool wide)
    {
        if (wide)
        {
            // A XAML element can have only one parent, so the panel is detached from the host
            // before it is added to the stack; the check keeps repeated wide calls from adding it
            // twice.
            if (ReferenceEquals(MessageHost.Child, MessagePanel))
            {
                MessageHost.Child = null;
                PanelStack.Children.Add(MessagePanel);
            }
            MessagePanel.Margin = new Thickness(0);
        }
        else
        {
            // Remove returns false when the panel is already in the host, so repeated narrow calls
            // do not reassign the child.
            if (PanelStack.Children.Remove(MessagePanel))
                MessageHost.Child = MessagePanel;
            // The side margins follow the card's padding plus one pixel, so the message lines up
            // with the panel content below it.
            MessagePanel.Margin = new Thickness(PanelCard.Padding.Left + 1,
                8, PanelCard.Padding.Right + 1, 0);
        }
    }

    /// <summary>
    /// В боковой панели широкого окна метки и кнопки стоят столбиком; на узком
    /// окне метка и её кнопки стоят в одной строке.
    /// </summary>
    private void LayoutControls(bool wide)
    {
        // Rows are rebuilt on every call, so switching modes never leaves stale rows: wide uses
        // five rows, one element each across three columns; narrow uses two rows with label,
        // buttons and value side by side.
        ControlsGrid.RowDefinitions.Clear();
        int rows = wide ? 5 : 2;
        for (int i = 0; i < rows; i++)
            ControlsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        (FrameworkElement element, int row, int column, int span, double top)[] cells = wide
            ? [
                (PositionLabel, 0, 0, 3, 0),
                (PositionButtons, 1, 0, 3, 8),
                (ShiftValue, 2, 0, 3, 4),
                (SizeLabel, 3, 0, 3, 12),
                (SizeButtons, 4, 0, 3, 8)]
            : [
                (PositionLabel, 0, 0, 1, 0),
                (PositionButtons, 0, 1, 1, 0),
                (ShiftValue, 0, 2, 1, 0),
                (SizeLabel, 1, 0, 1, 8),
                (SizeButtons, 1, 1, 2, 8)];
        // The whole margin is replaced, so any left, right or bottom margin set in XAML is reset
        // to zero here.
        foreach (var (element, row, column, span, top) in cells)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, span);
            element.Margin = new Thickness(0, top, 0, 0);
        }
    }
}
