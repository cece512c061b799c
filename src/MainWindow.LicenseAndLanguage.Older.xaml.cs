/*
 * Drives the main window's license flow, localization, footer layout and window sizing. License
 * checks go through _licenseService, and each resulting snapshot goes to ApplyLicenseSnapshot.
 * That method stores the licensed state at once, then queues the header text, the monitor shutdown
 * on license loss and the control-state refresh onto the UI dispatcher. The language selector
 * saves the chosen culture and calls RefreshUIStrings, which re-reads every localized string and
 * then updates the controls that depend on those texts. Window size and position are computed in
 * effective pixels scaled by the DPI factor, clamped to the display work area, and saved as
 * physical pixels in settings.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using pridevio.Helpers;
using pridevio.Modules.Bridge;
using pridevio.Modules.Bridge.UI.Contracts;
using pridevio.Models;
using pridevio.Printing;
using pridevio.Installer;
using pridevio.Licensing;
using pridevio.Services;
using WinRT.Interop;
using BridgeStrings = pridevio.Modules.Bridge.UI.Strings;
using Microsoft.UI.Dispatching;
using Windows.Storage;
using Windows.System;
using Windows.Management.Deployment;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace pridevio;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wide layout puts the support and license sections side by side in columns 0 and 2, with a
    /// star-sized spacer between them, and collapses the second row. Narrow layout gives column 0
    /// the full width, makes both sections span all three columns, and stacks license under support
    /// in row 1 with an 8-pixel top gap.
    /// </summary>
    private void ApplyFooterLayout(bool isWide)
    {
        if (isWide)
        {
            // Auto widths size both content columns to their sections, so the star spacer in
            // column 1 takes up the remaining width.
            FooterSupportColumn.Width = GridLength.Auto;
            FooterSpacerColumn.Width = new GridLength(1, GridUnitType.Star);
            FooterLicenseColumn.Width = GridLength.Auto;
            FooterSecondRow.Height = new GridLength(0);

            Grid.SetColumn(FooterSupportSection, 0);
            Grid.SetColumnSpan(FooterSupportSection, 1);
            Grid.SetRow(FooterSupportSection, 0);

            Grid.SetColumn(FooterLicenseSection, 2);
            Grid.SetColumnSpan(FooterLicenseSection, 1);
            Grid.SetRow(FooterLicenseSection, 0);

            FooterLicenseSection.Margin = new Thickness(0);
            FooterSupportSection.Margin = new Thickness(0);
        }
        else
        {
            // In narrow mode columns 1 and 2 shrink to zero, so the 3-column span is effectively
            // column 0's full width.
            FooterSupportColumn.Width = new GridLength(1, GridUnitType.Star);
            FooterSpacerColumn.Width = new GridLength(0);
            FooterLicenseColumn.Width = new GridLength(0);
            FooterSecondRow.Height = GridLength.Auto;

            Grid.SetColumn(FooterSupportSection, 0);
            Grid.SetColumnSpan(FooterSupportSection, 3);
            Grid.SetRow(FooterSupportSection, 0);

            Grid.SetColumn(FooterLicenseSection, 0);
            Grid.SetColumnSpan(FooterLicenseSection, 3);
            Grid.SetRow(FooterLicenseSection, 1);

            FooterSupportSection.Margin = new Thickness(0);
            FooterLicenseSection.Margin = new Thickness(0, 8, 0, 0);
        }
    }
    /// <summary>
    /// Sets the loading state, asks the service to verify with the given reason tag, and applies
    /// the result. If verification throws, it falls back to the service's stored Snapshot so the UI
    /// still reflects the last known state.
    /// </summary>
    private async Task RefreshLicenseAsync(bool showStatus = false, string reason = "refresh")
    {
        try
        {
            if (showStatus)
            {
                // Only user-initiated refreshes pass showStatus, so a background refresh does not
                // announce itself.
                ShowLicenseStatus(Messages.LicenseVerifying, InfoBarSeverity.Informational);
            }

            SetLicenseLoading(true);

            var snapshot = await _licenseService.VerifyAsync(reason).ConfigureAwait(false);
            ApplyLicenseSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            // The exception path reapplies whatever snapshot the service already holds instead of
            // leaving the window's previous state in place.
            ApplyLicenseSnapshot(_licenseService.Snapshot);
            ShowLicenseStatus(Messages.LicenseVerifyError, InfoBarSeverity.Warning);
        }
        finally
        {
            // Runs in finally, so the activate button is re-enabled whether verification succeeds
            // or throws.
            SetLicenseLoading(false);
        }
    }

    private void UpdateLicenseUI()
    {
        // Update the header button text based on license state
        ApplyLicenseSnapshot(_currentLicenseSnapshot);
    }

    /// <summary>
    /// Stores the snapshot and licensed flag synchronously, so callers that check _isLicensed right
    /// after awaiting a refresh see the new value. The control updates run later on the UI
    /// dispatcher, and they are skipped if _ui is null.
    /// </summary>
    private void ApplyLicenseSnapshot(LicenseSnapshot snapshot)
    {
        _currentLicenseSnapshot = snapshot;
        _isLicensed = snapshot.State.IsLicensed;
        var license = snapshot.License;
        // The tray update runs before the dispatcher callback, so it reads the new _isLicensed
        // value.
        UpdateTrayStateForCurrentProfile();

        _ui?.TryEnqueue(() =>
        {
            // Update "Activate license" header link text
            if (_isLicensed)
            {
                // The header link shows one resource string when licensed and another when not.
                // This overrides the generic text RefreshUIStrings sets earlier, because this
                // callback runs after it.
                LicenseManageButtonText.Text = GetString("MainWindow_LicenseEnter.Text");
            }
            else
            {
                LicenseManageButtonText.Text = GetString("MainWindow_LicenseProtected.Text");
            }

            // A state kind that counts as license loss stops every running monitor before the
            // control buttons are re-evaluated.
            if (IsLicenseLostState(snapshot.State.Kind))
            {
                StopAllMonitorsForLicenseLoss();
            }

            // Force update UI state
            UpdateControlButtonState();
        });
    }

    /// <summary>
    /// An expiry with Unspecified kind is treated as UTC before converting to local time. For
    /// example, 12:00 unspecified on a UTC+3 machine displays as 15:00. A license with no expiry,
    /// or no license at all, yields the no-expiry text.
    /// </summary>
    private string FormatLicenseExpiry(License? license)
    {
        if (license?.ExpiresAt is DateTime expiresUtc)
        {
            var utc = expiresUtc.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(expiresUtc, DateTimeKind.Utc)
                : expiresUtc;
            var local = utc.ToLocalTime();
            return FormatString("MainWindow_LicenseExpiresAt", local);
        }

        return GetString("MainWindow_LicenseNoExpiry");
    }

    /// <summary>
    /// Joins the non-blank name, company and email, in that order, with the localized separator.
    /// For example, a blank name with company C and email E yields C + separator + E. A null user,
    /// or one with all three fields blank, yields the unknown-user text.
    /// </summary>
    private string FormatLicenseUser(UserInfo user)
    {
        if (user == null)
        {
            return GetString("MainWindow_LicenseUserUnknown");
        }

        var details = string.Empty;
        if (!string.IsNullOrWhiteSpace(user.Name))
        {
            details = user.Name;
        }

        if (!string.IsNullOrWhiteSpace(user.Company))
        {
            details = string.IsNullOrEmpty(details)
                ? user.Company
                : details + GetString("MainWindow_UserInfoSeparator") + user.Company;
        }

        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            details = string.IsNullOrEmpty(details)
                ? user.Email
                : details + GetString("MainWindow_UserInfoSeparator") + user.Email;
        }

        if (!string.IsNullOrEmpty(details))
        {
            return FormatString("MainWindow_LicenseUser", details);
        }

        return GetString("MainWindow_LicenseUserUnknown");
    }

    /// <summary>
    /// Same UTC handling as the expiry formatting: an Unspecified timestamp is assumed to be UTC,
    /// then shown in local time. A null value yields the unknown-last-check text.
    /// </summary>
    private string FormatLicenseLastCheck(DateTime? lastCheckedUtc)
    {
        if (!lastCheckedUtc.HasValue)
        {
            return GetString("MainWindow_LicenseLastCheckUnknown");
        }

        var utc = lastCheckedUtc.Value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(lastCheckedUtc.Value, DateTimeKind.Utc)
            : lastCheckedUtc.Value;
        var local = utc.ToLocalTime();
        return FormatString("MainWindow_LicenseLastCheck", local);
    }

    private void SetLicenseLoading(bool isLoading)
    {
        // The flag is set at once on the calling thread, while the button change is queued to the
        // UI thread. The two can briefly disagree.
        _licenseProgressRingActive = isLoading;

        _ui?.TryEnqueue(() =>
        {
            ActivateLicenseButton.IsEnabled = !isLoading;
        });
    }

    /// <summary>
    /// Shows the activation dialog in required mode: if the app is still unlicensed after the
    /// dialog closes, the window is closed.
    /// </summary>
    private async Task EnforceLicenseGateAsync()
    {
        await ShowLicenseActivationDialogAsync(isRequired: true);
    }

    private async Task ShowLicenseActivationDialogAsync(bool isRequired = false)
    {
        // The dialog gets the license service itself, so activation happens inside the dialog, and
        // only the outcome comes back here.
        var dialogResult = await DialogHelper.ShowLicenseActivationDialogAsync(
            _licenseService,
            Content.XamlRoot);
        LogDialog("license-activation", dialogResult.Success ? "success" : "cancelled", dialogResult.Success ? "activated" : null);

        if (dialogResult.Success)
        {
            // License activated successfully
            var forceFreshVerification = dialogResult.Succeeded && dialogResult.Snapshot != null;
            await RefreshLicenseAsync(
                !forceFreshVerification,
                forceFreshVerification ? "activation-completed" : "activation-success");
        }

        // _isLicensed is read after the refresh above, so a successful activation keeps the window
        // open. A cancelled or failed dialog in required mode closes it.
        if (isRequired && !_isLicensed)
        {
            // Application is not licensed and this is required - close the window
            _ui?.TryEnqueue(() =>
            {
                Close();
            });
        }
    }

    /// <summary>
    /// Verifies first so the choice below uses a fresh state. A licensed user gets the optional
    /// dialog. An unlicensed user gets the required gate, which closes the window if the dialog
    /// does not produce a license.
    /// </summary>
    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // Attempt to verify license on click
        await RefreshLicenseAsync(true, "user-license-button");

        if (_isLicensed)
        {
            await ShowLicenseActivationDialogAsync();
        }
        else
        {
            await EnforceLicenseGateAsync();
        }
    }

    private async void RefreshLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLicenseAsync(true, "user-refresh");
    }

    /// <summary>
    /// Empty handler. It is kept as an event target, so footer layout changes go through
    /// ApplyFooterLayout instead.
    /// </summary>
    private void WindowWidthStates_CurrentStateChanged(object sender, VisualStateChangedEventArgs e)
    {
    }

    /// <summary>
    /// Asks for confirmation before resetting. A cancelled dialog returns before any loading state
    /// is set, so there is nothing to undo.
    /// </summary>
    private async void ResetLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = await DialogHelper.ShowConfirmationAsync(
            GetString("MainWindow_ResetLicenseTitle"),
            GetString("MainWindow_ResetLicenseContent"),
            Content.XamlRoot,
            GetString("Common_Reset.Text"),
            GetString("Common_Cancel.Text"))
            .ConfigureAwait(false);
        LogDialog("license-reset", confirmed ? "confirmed" : "cancelled", null);

        if (!confirmed)
        {
            // User cancelled, return silently
            return;
        }

        SetLicenseLoading(true);
        try
        {
            await _licenseService.ResetAsync().ConfigureAwait(false);
            // After a reset, the service's current snapshot is applied, so the licensed flag, the
            // header text and the monitor shutdown follow the reset state.
            ApplyLicenseSnapshot(_licenseService.Snapshot);
            ShowLicenseStatus(Messages.LicenseReset, InfoBarSeverity.Warning);
        }
        catch (Exception ex)
        {
            ShowLicenseStatus(Messages.LicenseActivationError, InfoBarSeverity.Error);
        }
        finally
        {
            SetLicenseLoading(false);
        }
    }

    private async Task ShowSuccessMessage(string title, string message)
    {
        await DialogHelper.ShowSuccessAsync(title, message, Content.XamlRoot);
    }

    /// <summary>
    /// Acts on the stored snapshot, not on the message or severity passed in. If that snapshot's
    /// state kind counts as license loss, all monitors are stopped. A null snapshot or state skips
    /// the check.
    /// </summary>
    private void ShowLicenseStatus(string message, InfoBarSeverity severity)
    {
        var state = _currentLicenseSnapshot?.State;
        if (state != null && IsLicenseLostState(state.Kind))
        {
            StopAllMonitorsForLicenseLoss();
        }
    }

    private void HideLicenseStatus()
    {
    }

    /// <summary>
    /// Lower-cases the message with the invariant culture and checks the keyword lists in order:
    /// error, then warning, then info. A message matching both an error and a warning keyword is
    /// therefore Error. Contains is case-sensitive, so only lowercase keywords can match. A blank
    /// or unmatched message is Informational.
    /// </summary>
    private static InfoBarSeverity InferLicenseSeverity(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return InfoBarSeverity.Informational;
        }

        var normalized = message.ToLowerInvariant();
        if (LicenseErrorKeywords.Any(keyword => normalized.Contains(keyword)))
        {
            return InfoBarSeverity.Error;
        }

        if (LicenseWarningKeywords.Any(keyword => normalized.Contains(keyword)))
        {
            return InfoBarSeverity.Warning;
        }

        if (LicenseInfoKeywords.Any(keyword => normalized.Contains(keyword)))
        {
            return InfoBarSeverity.Success;
        }

        return InfoBarSeverity.Informational;
    }

    /// <summary>
    /// December and January pick the seasonal logo file; other months pick the regular one. If the
    /// chosen file is missing, the regular logo is tried. If that is missing too, the image source
    /// is left unchanged.
    /// </summary>
    private void LoadLogo()
    {
        try
        {
            var month = DateTime.Now.Month;
            var fileName = month == 12 || month == 1 ? "logo_christmas.png" : "logo.png";
            var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!File.Exists(logoPath))
            {
                logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
            }
            if (File.Exists(logoPath))
            {
                var uri = new Uri(logoPath, UriKind.Absolute);
                LogoImage.Source = new BitmapImage(uri);
            }
        }
        catch (Exception)
        {
            // 忽略图片加载失败
        }
    }

    /// <summary>
    /// Shows the version after a bullet separator. If reading the version throws, a fixed version
    /// string is shown instead.
    /// </summary>
    private void InitializeVersionDisplay()
    {
        try
        {
            var fullVersion = UpdateInfo.FullVersionString;
            VersionText.Text = $" • v{fullVersion}";
        }
        catch (Exception)
        {
            // 如果出现问题，显示硬编码的版本
            VersionText.Text = " • v0.8.8";
        }
    }

    /// <summary>
    /// Uses the saved language if there is one. Otherwise it picks ru-RU when the OS UI culture
    /// name starts with ru, and en-US for anything else. Item 0 is ru-RU and item 1 covers every
    /// other value.
    /// </summary>
    private void InitializeLanguageSelector()
    {
        try
        {
            var preferredLanguage = _settingsService.Settings.PreferredLanguage;
            var language = !string.IsNullOrEmpty(preferredLanguage)
                ? preferredLanguage
                : (System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase)
                    ? "ru-RU" : "en-US");

            SetResourceLanguage(language);

            if (language == "ru-RU")
            {
                LanguageSelector.SelectedIndex = 0;
            }
            else
            {
                LanguageSelector.SelectedIndex = 1;
            }

            // The handler is attached only after SelectedIndex is set, so the initial selection
            // does not save settings or rebuild the strings.
            LanguageSelector.SelectionChanged += LanguageSelector_SelectionChanged;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Ignores changes during initialization and items without a Tag. Otherwise it saves the item's
    /// Tag as the preferred language, switches the resource language, and rebuilds all visible
    /// strings.
    /// </summary>
    private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        try
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag as string;
                if (!string.IsNullOrEmpty(tag))
                {
                    _settingsService.Settings.PreferredLanguage = tag;
                    _settingsService.Save();
                    SetResourceLanguage(tag);
                    RefreshUIStrings();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Re-reads every localized text after a language switch. Each lookup goes through
    /// UpdateUIElement, so one failing key does not stop the rest. The later calls repopulate combo
    /// boxes, reapply the profile UI, and refresh license, status and automation names, and finally
    /// the tray menu.
    /// </summary>
    private void RefreshUIStrings()
    {
        Title = GetString("MainWindow_WindowTitle");

        LoadProfileComboBox();

        UpdateUIElement("MainWindow_CheckUpdateLink.Content", (text) => CheckUpdateLink.Content = text);
        UpdateUIElement("MainWindow_WelcomeText.Text", (text) => WelcomeTextBlock.Text = text);
        UpdateUIElement("MainWindow_CaptureAreaTitle.Text", (text) => CaptureAreaTitle.Text = text);
        UpdateUIElement("MainWindow_PrinterTitle.Text", (text) => PrinterTitle.Text = text);
        UpdateUIElement("MainWindow_PrintSpeedModeLabel.Text", (text) => PrintSpeedModeLabel.Text = text);
        UpdateUIElement("MainWindow_PrinterSettingsButtonText.Text",
            (text) => PrinterSettingsButtonTextBlock.Text = text);
        UpdateUIElement("MainWindow_TestPrintButtonText.Text", (text) => TestPrintButtonTextBlock.Text = text);
        UpdateUIElement("MainWindow_PreviewCaptureButtonText.Text", (text) => PreviewCaptureButtonTextBlock.Text = text);
        UpdateUIElement("MainWindow_LabelSizeTitle.Text", (text) => LabelSizeTitle.Text = text);
        UpdateUIElement("MainWindow_CustomWidthLabel.Text", (text) => CustomWidthLabel.Text = text);
        UpdateUIElement("MainWindow_CustomHeightLabel.Text", (text) => CustomHeightLabel.Text = text);
        UpdateUIElement("MainWindow_HotkeysTitle.Text", (text) => HotKeysTitle.Text = text);
        UpdateUIElement("MainWindow_HotkeysStartStopLabel.Text", (text) => StartStopHotkeyText.Text = text);
        UpdateUIElement("MainWindow_HotkeysReprintLabel.Text", (text) => ReprintHotkeyText.Text = text);
        UpdateUIElement("MainWindow_ConfigureButton.Content",
            (text) =>
            {
                ConfigureStartStopHotKeyButton.Content = text;
                ConfigureReprintHotKeyButton.Content = text;
                ConfigureHotkeysButton.Content = text;
            });
        // Hotkey texts are rebuilt here because their labels depend on the newly selected
        // language.
        UpdateHotKeyTexts();
        UpdateUIElement("MainWindow_PrintRangeLabel.Text", (text) => PrintRangeLabel.Text = text);
        UpdateUIElement("MainWindow_PrintRangeHint.Text", (text) => PrintRangeHint.Text = text);
        UpdateUIElement("MainWindow_PrintRangeFrom.Text", (text) => PrintRangeFromText.Text = text);
        UpdateUIElement("MainWindow_PrintRangeTo.Text", (text) => PrintRangeToText.Text = text);
        IgnoreHyphenText.Text = GetString("MainWindow_IgnoreHyphenLabel");
        IgnoreHyphenExample.Text = GetString("MainWindow_IgnoreHyphenExample");
        UpdateOzonLabelTexts();
        UpdateUIElement("MainWindow_ControlTitle.Text", (text) => ManagementTitle.Text = text);

        // The status line depends on the profile. Wildberries asks its monitor for the current
        // status text, a bridge profile asks the Ozon monitor, and any other profile reports
        // capturing, the not-resumed notice, or stopped. A null service falls back to the stopped
        // or browser-not-detected text.
        if (_settingsService?.Settings.SelectedProfile == ProfileType.Wildberries)
        {
            StatusTextBlock.Text = _wbMonitorService?.GetCurrentStatusText() ?? Messages.WbMonitor.StatusStopped;
        }
        else if (IsBridgeProfile())
        {
            StatusTextBlock.Text = _ozonMonitorService?.GetCurrentStatusText() ?? BridgeStrings.StatusBrowserNotDetected;
        }
        else
        {
            StatusTextBlock.Text = _captureService.IsCapturing ? GetString("MainWindow_ControlStatus_Waiting") : _captureNotResumedNotice ? GetCaptureNotResumedText() : GetString("MainWindow_StatusStopped");
        }
        StartStopText.Text = GetString(IsActiveProfileRunning() ? "MainWindow_StopButtonText" : "MainWindow_StartButtonText");

        UpdateUIElement("MainWindow_HelpSubtitle.Text", (text) => HelpSubtitleText.Text = text);
        UpdateUIElement("MainWindow_ReportIssueText.Text", (text) => ReportIssueText.Text = text);
        UpdateUIElement("MainWindow_ContactLinkText.Text", (text) => ContactLinkText.Text = text);
        UpdateUIElement("MainWindow_LicenseManageButton.Text", (text) => LicenseManageButtonText.Text = text);

        PopulatePrintSpeedModeComboBox();
        SyncPrintSpeedModeComboBox();

        LoadSizePresets();

        PopulateOrientationComboBox();
        SyncOrientationControls();

        PopulateLabelAppearanceControls();

        ApplyProfileUI(_settingsService.Settings.SelectedProfile);
        UpdateOzonInstallPanel();
        UpdateControlButtonState();
        // Queues the license header text through the dispatcher, so it replaces the generic
        // manage-button text set a few lines above.
        UpdateLicenseUI();
        UpdateCaptureAreaStatus();
        UpdatePrintSpeedModeStatus();
        // Runs after the labels are updated because the automation names are built from those
        // controls' current texts.
        UpdateAutomationNames();

        (Microsoft.UI.Xaml.Application.Current as App)?.TrayService?.RefreshLanguage();
    }

    /// <summary>
    /// Gives each control an accessible name made from its visible label, plus a hint where one
    /// exists. The two print-range boxes combine the range label with their From or To word. Any
    /// exception is swallowed.
    /// </summary>
    private void UpdateAutomationNames()
    {
        try
        {
            SetControlAutomationName(PrintOzonQrToggle, PrintOzonQrText.Text, PrintOzonQrExample.Text);
            SetControlAutomationName(IgnoreHyphenToggle, IgnoreHyphenText.Text, IgnoreHyphenExample.Text);
            SetControlAutomationName(MinPrintNumberBox, PrintRangeLabel.Text + " " + PrintRangeFromText.Text, PrintRangeHint.Text);
            SetControlAutomationName(MaxPrintNumberBox, PrintRangeLabel.Text + " " + PrintRangeToText.Text, PrintRangeHint.Text);
            SetControlAutomationName(PrinterComboBox, PrinterTitle.Text);
            SetControlAutomationName(PrintSpeedModeComboBox, PrintSpeedModeLabel.Text);
            SetControlAutomationName(PrinterSettingsButton, PrinterSettingsButtonTextBlock.Text);
            SetControlAutomationName(TestPrintButton, TestPrintButtonTextBlock.Text);
            SetControlAutomationName(SizePresetComboBox, GetString("TeachingTip_LabelSize.Title"));
            SetControlAutomationName(OrientationComboBox, GetString("MainWindow_OrientationLabel"));
            SetControlAutomationName(Rotate180ComboBox, GetString("MainWindow_Rotate180"));
            SetControlAutomationName(PreviewCaptureButton, PreviewCaptureButtonTextBlock.Text);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Looks up the resource key and passes the text to the setter. Any exception from the lookup
    /// or the setter is swallowed, leaving that element's text unchanged.
    /// </summary>
    private void UpdateUIElement(string resourceKey, Action<string> updateAction)
    {
        try
        {
            var text = GetString(resourceKey);
            updateAction(text);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Saved bounds take priority and are restored as they are. Otherwise the window is sized from
    /// the work area in effective pixels. For example, at scale 1.5 a 1400-pixel-high work area is
    /// about 933 effective pixels, so the height target is 900, which is 1350 physical pixels.
    /// </summary>
    private void SetWindowSize()
    {
        try
        {
            var appWindow = GetAppWindow();

            if (appWindow == null)
            {
                return;
            }

            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = true;
                presenter.IsMaximizable = true;
            }

            if (_settingsService.Settings.WindowBounds != null)
            {
                RestoreWindowBounds();
                return;
            }

            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
            if (displayArea == null) return;

            var workArea = displayArea.WorkArea;

            // The XAML root's scale is preferred. The helper's DPI value is used when the content
            // or its XamlRoot is not available yet.
            var dpiScale = Content?.XamlRoot?.RasterizationScale ?? DpiHelper.GetWindowDpiScale(this);
            var screenWidthEpx = workArea.Width / dpiScale;
            var screenHeightEpx = workArea.Height / dpiScale;

            var detailedSettings = DetailedResponsiveHelper.GetDetailedSettings(screenHeightEpx, screenWidthEpx);
            var targetWidthEpx = Math.Min(detailedSettings.WindowWidth, screenWidthEpx);
            var targetHeightEpx = Math.Min(900, screenHeightEpx);

            // Each lower bound is capped by the upper bound, so Math.Clamp never gets a minimum
            // above its maximum, which would throw. On a screen narrower than MinWidthEpx, both
            // bounds become the screen width.
            targetWidthEpx = Math.Clamp(targetWidthEpx, Math.Min(MinWidthEpx, Math.Min(MaxWidthEpx, screenWidthEpx)), Math.Min(MaxWidthEpx, screenWidthEpx));
            // Windows narrower than 720 effective pixels use 720 as their minimum height; wider
            // ones use MinHeightWideEpx.
            var minimumHeightEpx = targetWidthEpx >= 720 ? MinHeightWideEpx : 720;
            targetHeightEpx = Math.Clamp(targetHeightEpx, Math.Min(minimumHeightEpx, Math.Min(MaxHeightEpx, screenHeightEpx)), Math.Min(MaxHeightEpx, screenHeightEpx));

            var targetWidth = (int)Math.Round(targetWidthEpx * dpiScale);
            var targetHeight = (int)Math.Round(targetHeightEpx * dpiScale);

            appWindow.Resize(new global::Windows.Graphics.SizeInt32(targetWidth, targetHeight));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Saved bounds are in physical pixels, so the effective-pixel limits are converted with the
    /// current scale before clamping. The position is then clamped so the whole window stays inside
    /// the work area. For example, with a work area at X 0 and 1920 wide, a 1000-wide window saved
    /// at X 1500 is moved to X 920.
    /// </summary>
    private void RestoreWindowBounds()
    {
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow == null)
            {
                return;
            }

            var bounds = _settingsService.Settings.WindowBounds;
            if (bounds == null)
            {
                return;
            }

            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
            if (displayArea == null)
            {
                return;
            }

            var workArea = displayArea.WorkArea;

            var dpiScale = Content?.XamlRoot?.RasterizationScale ?? DpiHelper.GetWindowDpiScale(this);

            var minWidthPhysical = (int)Math.Round(MinWidthEpx * dpiScale);
            var maxWidthPhysical = (int)Math.Round(Math.Min(MaxWidthEpx, workArea.Width / dpiScale) * dpiScale);
            var savedWidthEpx = bounds.Width / dpiScale;
            // The height rule follows the saved width measured in effective pixels, matching the
            // 720 threshold used in SetWindowSize.
            var minHeightEpx = savedWidthEpx >= 720 ? MinHeightWideEpx : 720;
            var minHeightPhysical = (int)Math.Round(minHeightEpx * dpiScale);
            var maxHeightPhysical = (int)Math.Round(Math.Min(MaxHeightEpx, workArea.Height / dpiScale) * dpiScale);

            // The width and height upper limits are at most the work area's size, so the position
            // clamps below always have a non-negative range.
            var width = Math.Clamp(bounds.Width, Math.Min(minWidthPhysical, Math.Min(maxWidthPhysical, workArea.Width)), Math.Min(maxWidthPhysical, workArea.Width));
            var height = Math.Clamp(bounds.Height, Math.Min(minHeightPhysical, Math.Min(maxHeightPhysical, workArea.Height)), Math.Min(maxHeightPhysical, workArea.Height));
            var x = Math.Clamp(bounds.X, workArea.X, workArea.X + workArea.Width - width);
            var y = Math.Clamp(bounds.Y, workArea.Y, workArea.Y + workArea.Height - height);

            appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, width, height));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Does nothing when WebsiteLink is null. Otherwise it pins the link to the top or bottom edge,
    /// with a 4-pixel gap on that side.
    /// </summary>
    private void PlaceWebsiteLink(bool top)
    {
        if (WebsiteLink == null)
        {
            return;
        }
        WebsiteLink.VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        WebsiteLink.Margin = top ? new Thickness(0, 4, 0, 0) : new Thickness(0, 0, 0, 4);
    }

    /// <summary>
    /// Saves position and size in physical pixels, and only while the presenter is in the Restored
    /// state, so maximized or minimized geometry is never saved.
    /// </summary>
    private void SaveWindowBounds()
    {
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow == null)
            {
                return;
            }
            if (appWindow.Presenter is OverlappedPresenter presenter && presenter.State != OverlappedPresenterState.Restored)
            {
                return;
            }

            var position = appWindow.Position;
            var size = appWindow.Size;
            _settingsService.Settings.WindowBounds = new WindowBounds
            {
                X = position.X,
                Y = position.Y,
                Width = size.Width,
                Height = size.Height
            };
            // The save is started but not awaited, so this method returns before the settings are
            // written.
            _settingsService.SaveAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A window at least 720 effective pixels wide switches to MinWidthEpx by 720 high. A narrower
    /// one switches to MaxWidthEpx by MinHeightWideEpx. The window is recentred horizontally on its
    /// old middle, kept inside the work area, and the new bounds are saved.
    /// </summary>
    private void ToggleWindowWidth()
    {
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow == null)
            {
                return;
            }

            var dpiScale = Content?.XamlRoot?.RasterizationScale ?? DpiHelper.GetWindowDpiScale(this);
            var currentSize = appWindow.Size;
            var narrow = currentSize.Width / dpiScale >= 720;
            var targetWidthEpx = narrow ? MinWidthEpx : MaxWidthEpx;
            var targetHeightEpx = narrow ? 720 : MinHeightWideEpx;

            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
            if (displayArea == null) return;

            var workArea = displayArea.WorkArea;
            var screenWidthLogical = workArea.Width / dpiScale;
            // The target width is capped to the work area, so the X clamp below always has a valid
            // range.
            targetWidthEpx = Math.Min(targetWidthEpx, screenWidthLogical);
            var targetWidth = (int)Math.Round(targetWidthEpx * dpiScale);
            var targetHeight = (int)Math.Round(targetHeightEpx * dpiScale);

            var currentPosition = appWindow.Position;
            var newHeight = narrow
                ? Math.Max(targetHeight, (int)Math.Round(720 * dpiScale))
                : (int)Math.Round(MinHeightWideEpx * dpiScale);
            newHeight = Math.Min(newHeight, workArea.Height);
            // Shifting X by half the width change keeps the centre in place. For example, going
            // from 1200 to 800 physical pixels moves X right by 200.
            var widthChange = targetWidth - currentSize.Width;
            var newX = currentPosition.X - widthChange / 2;
            newX = Math.Clamp(newX, workArea.X, workArea.X + workArea.Width - targetWidth);
            var newY = Math.Clamp(currentPosition.Y, workArea.Y, workArea.Y + workArea.Height - newHeight);

            // The presenter's minimum height is set before the resize, so the new, smaller height
            // is not held back by the previous mode's minimum.
            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                var minimumHeightEpxForPresenter = narrow ? 720 : MinHeightWideEpx;
                presenter.PreferredMinimumHeight = (int)Math.Round(minimumHeightEpxForPresenter * dpiScale);
            }

            appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(newX, newY, targetWidth, newHeight));
            SaveWindowBounds();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Looks for the icon under AppContext.BaseDirectory first, then under
    /// AppDomain.CurrentDomain.BaseDirectory. If neither file exists, no icon is set.
    /// </summary>
    private void SetWindowIcon()
    {
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow == null)
            {
                return;
            }

            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.ico");
            if (File.Exists(iconPath))
            {
                appWindow.SetIcon(iconPath);
            }
            else
            {
                iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.ico");
                if (File.Exists(iconPath))
                {
                    appWindow.SetIcon(iconPath);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
