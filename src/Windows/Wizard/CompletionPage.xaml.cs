/*
 * Shows a read-only summary of the wizard's outcome in three rows (license, printer, capture
 * setup), each as a text, an icon glyph and a theme brush that is either the success or the
 * caution brush. The wizard window arrives as the navigation parameter and the summary is built
 * right after it is stored, so every read sees the current wizard state. If the parameter is not a
 * WelcomeWizardWindow, each row falls to its caution state and the Back and Finish buttons do
 * nothing. Back and Finish only hand control back to the wizard window.
 */
using System.Drawing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Windows.Wizard;

/// <summary>
/// Completion page — final wizard step.
/// </summary>
public sealed partial class CompletionPage : Page
{
    /// <summary>
    /// Set in OnNavigatedTo and null before that or when the parameter is another type; every use
    /// goes through ?. so a null window turns the handlers into no-ops.
    /// </summary>
    private WelcomeWizardWindow? _wizardWindow;

    public CompletionPage()
    {
        InitializeComponent();
        // Localization runs in the constructor because these strings do not depend on the wizard
        // window, which is not known yet.
        ApplyLocalization();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _wizardWindow = e.Parameter as WelcomeWizardWindow;
        UpdateSummary();
    }

    private void ApplyLocalization()
    {
        TitleText.Text = Messages.Wizard.CompletionTitle;
        MessageText.Text = Messages.Wizard.CompletionMessage;
        HintText.Text = Messages.Wizard.CompletionHint;
        BackButton.Content = Messages.Wizard.ButtonBack;
        FinishButtonText.Text = Messages.Wizard.ButtonFinish;
    }

    private void UpdateSummary()
    {
        // License status
        bool isLicensed = _wizardWindow?.LicenseService?.Snapshot.State.IsLicensed == true;
        // The license label is the same in both states; only the glyph and brush show whether the
        // license is active.
        LicenseText.Text = Messages.Wizard.CompletionSummaryLicense;
        LicenseIcon.Glyph = isLicensed ? "\uE73E" : "\uE711";
        LicenseIcon.Foreground = isLicensed 
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorSuccessBrush"]!
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCautionBrush"]!;

        // Printer status
        string? selectedPrinter = _wizardWindow?.SettingsService?.Settings.PrinterSettings.PrinterName 
                               ?? _wizardWindow?.Context.SelectedPrinter;
        // The saved settings name wins over the wizard context, and ?? only falls back on null, so
        // a saved empty string "" does not reach the context value and yields hasPrinter false.
        bool hasPrinter = !string.IsNullOrEmpty(selectedPrinter);
        PrinterText.Text = hasPrinter 
            ? Messages.Wizard.CompletionSummaryPrinter(selectedPrinter!)
            : Messages.Wizard.PrinterNoPrinters;
        PrinterIcon.Glyph = hasPrinter ? "\uE73E" : "\uE711";
        PrinterIcon.Foreground = hasPrinter 
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorSuccessBrush"]!
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCautionBrush"]!;

        // Capture area status
        if (_wizardWindow?.Context.SelectedProfile == ProfileType.YandexMarket)
        {
            // A marketplace profile counts as complete without a capture area, so each profile
            // branch returns early and skips the rectangle check below.
            CaptureText.Text = Messages.Wizard.CompletionSummaryYandexMarketProfile;
            CaptureIcon.Glyph = "\uE73E";
            CaptureIcon.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorSuccessBrush"]!;
            return;
        }

        if (_wizardWindow?.Context.SelectedProfile == ProfileType.Ozon)
        {
            CaptureText.Text = Messages.Wizard.CompletionSummaryOzonProfile;
            CaptureIcon.Glyph = "\uE73E";
            CaptureIcon.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorSuccessBrush"]!;
            return;
        }

        if (_wizardWindow?.Context.SelectedProfile == ProfileType.Wildberries)
        {
            CaptureText.Text = Messages.Wizard.CompletionSummaryWildberriesProfile;
            CaptureIcon.Glyph = "\uE73E";
            CaptureIcon.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorSuccessBrush"]!;
            return;
        }

        // Here the wizard context is preferred over saved settings; a context rectangle that has a
        // value but zero size, for example Width 0 and Height 300, does not fall back and gives
        // hasCapture false.
        System.Drawing.Rectangle? capture = _wizardWindow?.Context.CaptureArea 
                                         ?? _wizardWindow?.SettingsService?.Settings.CaptureSettings.CaptureArea;
        bool hasCapture = capture.HasValue && capture.Value.Width > 0 && capture.Value.Height > 0;
        CaptureText.Text = hasCapture 
            ? Messages.Wizard.CompletionSummaryArea
            : Messages.Wizard.CaptureAreaNotSelected;
        CaptureIcon.Glyph = hasCapture ? "\uE73E" : "\uE711";
        CaptureIcon.Foreground = hasCapture 
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorSuccessBrush"]!
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCautionBrush"]!;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _wizardWindow?.GoToPreviousStep();
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        // Finishing is left entirely to the wizard window; this page saves nothing itself.
        _wizardWindow?.CompleteWizard();
    }
}
