/*
 * Lets the user pick a screen rectangle, stores it in the wizard context and in saved settings,
 * and then runs a digit OCR test on that area to show whether reading works. On navigation the
 * page gets its wizard window from the navigation parameter and shows either the stored area or a
 * not-selected message. The context's area is preferred over the saved one. Picking an area hides
 * the wizard and opens a selection window. When the selection completes, the page saves the
 * rectangle and queues the OCR test on its dispatcher.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using pridevio.Helpers;
using pridevio.Services;
using pridevio.Services.Usage;

namespace pridevio.Windows.Wizard;

public sealed partial class CaptureAreaPage : Page
{
    /// <summary>
    /// Set only in OnNavigatedTo; it stays null if the parameter is not a WelcomeWizardWindow, and
    /// then every call made through it is skipped.
    /// </summary>
    private WelcomeWizardWindow? _wizardWindow;

    public CaptureAreaPage()
    {
        InitializeComponent();
        ApplyLocalization();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _wizardWindow = e.Parameter as WelcomeWizardWindow;

        UpdateUI();
    }

    private void ApplyLocalization()
    {
        TitleText.Text = Helpers.Messages.Wizard.CaptureAreaTitle;
        InstructionText.Text = Helpers.Messages.Wizard.CaptureAreaInstruction;
        SelectAreaButtonText.Text = Helpers.Messages.Wizard.CaptureAreaButton;
        HintText.Text = Helpers.Messages.Wizard.CaptureAreaHint;
        NotSelectedText.Text = Helpers.Messages.Wizard.CaptureAreaNotSelected;
        BackButton.Content = Helpers.Messages.Wizard.ButtonBack;
        NextButton.Content = Helpers.Messages.Wizard.ButtonNext;
    }

    private void UpdateUI()
    {
        // The context's area wins; the saved settings are the fallback, and the result is null
        // when neither is available.
        var captureArea = _wizardWindow?.Context.CaptureArea
            ?? _wizardWindow?.SettingsService?.Settings.CaptureSettings.CaptureArea;

        // A stored rectangle with zero width or height, such as 0×0, counts as not selected.
        if (captureArea.HasValue && captureArea.Value.Width > 0 && captureArea.Value.Height > 0)
        {
            ShowSelectedArea(captureArea.Value.Width, captureArea.Value.Height);
        }
        else
        {
            ShowNotSelected();
        }

        // Skipping this step is allowed.
        NextButton.IsEnabled = true;
    }

    private void ShowSelectedArea(int width, int height)
    {
        AreaPreviewBorder.Visibility = Visibility.Visible;
        NotSelectedText.Visibility = Visibility.Collapsed;
        OcrTestingPanel.Visibility = Visibility.Collapsed;
        OcrSuccessBorder.Visibility = Visibility.Collapsed;
        OcrErrorInfoBar.IsOpen = false;
        AreaSelectedText.Text = Helpers.Messages.Wizard.CaptureAreaSelectedSimple;
    }

    private void ShowNotSelected()
    {
        AreaPreviewBorder.Visibility = Visibility.Collapsed;
        NotSelectedText.Visibility = Visibility.Visible;
        OcrTestingPanel.Visibility = Visibility.Collapsed;
        OcrSuccessBorder.Visibility = Visibility.Collapsed;
        OcrErrorInfoBar.IsOpen = false;
    }

    private void ShowOcrTesting()
    {
        OcrTestingPanel.Visibility = Visibility.Visible;
        OcrTestingText.Text = Helpers.Messages.Wizard.CaptureAreaOcrTesting;
        OcrSuccessBorder.Visibility = Visibility.Collapsed;
        OcrErrorInfoBar.IsOpen = false;
    }

    private void ShowOcrSuccess(string value)
    {
        OcrTestingPanel.Visibility = Visibility.Collapsed;
        OcrSuccessBorder.Visibility = Visibility.Visible;
        OcrResultText.Text = value;
        OcrErrorInfoBar.IsOpen = false;
    }

    private void ShowOcrError()
    {
        OcrTestingPanel.Visibility = Visibility.Collapsed;
        OcrSuccessBorder.Visibility = Visibility.Collapsed;
        OcrErrorInfoBar.Message = Helpers.Messages.Wizard.CaptureAreaOcrError;
        OcrErrorInfoBar.IsOpen = true;
    }

    private async void SelectAreaButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while this handler runs; the finally block re-enables it after
        // the escape-check delay, even when an exception is rethrown.
        SelectAreaButton.IsEnabled = false;

        try
        {
            _wizardWindow?.AppWindow?.Hide();
            // Hides the wizard and waits briefly before the selection window is created and
            // activated.
            await Task.Delay(150);

            var selectionWindow = new ScreenSelectionWindow();
            // Brings the wizard back whenever the selection window closes, whether or not an area
            // was chosen; failures here are ignored.
            selectionWindow.Closed += (_, __) =>
            {
                try
                {
                    _wizardWindow?.AppWindow?.Show();
                    _wizardWindow?.Activate();
                }
                catch
                {
                }
            };
            selectionWindow.SelectionComplete += (_, rect) =>
            {
                if (_wizardWindow is not null)
                {
                    _wizardWindow.Context.CaptureArea = rect;
                    _wizardWindow.Context.CaptureAreaSelected = true;
                }

                if (_wizardWindow?.SettingsService != null)
                {
                    // Compared before the assignment below, so usage is noted only when the new
                    // rectangle differs from the saved one.
                    if (_wizardWindow.SettingsService.Settings.CaptureSettings.CaptureArea != rect)
                        UsageTouched.Note(_wizardWindow.SettingsService.Settings, UsageRegistry.CaptureArea);

                    _wizardWindow.SettingsService.Settings.CaptureSettings.CaptureArea = rect;
                    _wizardWindow.SettingsService.Save();
                }
                // The preview update and the OCR test are queued on this page's dispatcher rather
                // than run inside the selection event.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    ShowSelectedArea(rect.Width, rect.Height);
                    await TestOcrOnSelectedArea(rect);
                });
            };
            selectionWindow.Activate();

            await Task.Delay(Constants.Delays.WindowEscapeCheck);
        }
        catch
        {
            try
            {
                _wizardWindow?.AppWindow?.Show();
                _wizardWindow?.Activate();
            }
            catch
            {
            }

            // The wizard is restored first, and then the original exception still propagates.
            throw;
        }
        finally
        {
            SelectAreaButton.IsEnabled = true;
        }
    }

    private async Task TestOcrOnSelectedArea(System.Drawing.Rectangle rect)
    {
        ShowOcrTesting();

        try
        {
            // The wizard is hidden and given 400 ms so the capture is taken with the wizard window
            // hidden.
            _wizardWindow?.AppWindow?.Hide();
            await Task.Delay(400);

            System.Drawing.Bitmap? screenshot = null;
            try
            {
                // The finally block shows the wizard again even if the capture throws.
                screenshot = ScreenCapture.CaptureBitmap(rect);
            }
            finally
            {
                _wizardWindow?.AppWindow?.Show();
                _wizardWindow?.Activate();
            }

            string? value = await Task.Run<string?>(() =>
            {
                try
                {
                    // The bitmap is disposed on the worker thread once recognition ends; a null
                    // capture yields no value.
                    using var bitmap = screenshot;

                    if (bitmap is null)
                    {
                        return null;
                    }

                    using var prepared = ImagePreprocessor.Preprocess(bitmap, 3, 30);

                    // A failed or empty-looking preprocessed image returns null, which the page
                    // reports as an OCR error.
                    if (prepared is null || prepared.LooksEmpty) return null;

                    using var ocr = new TesseractOcrService(null, "eng");
                    // The preprocessor's inversion flag is passed on negated, so recognition
                    // starts from the matching polarity.
                    return ocr.RecognizeDigitsWithPolarityFallback(prepared.Image, !prepared.Inverted);
                }
                catch
                {
                    return null;
                }
            });

            // Both null and empty text count as failure, just like any exception caught below.
            if (!string.IsNullOrEmpty(value))
                ShowOcrSuccess(value);
            else
                ShowOcrError();
        }
        catch
        {
            ShowOcrError();
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigation is left to the wizard window; Next is always enabled, so this step can be
        // skipped.
        _wizardWindow?.GoToPreviousStep();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        _wizardWindow?.GoToNextStep();
    }
}
