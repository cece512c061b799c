/*
 * Drives a license dialog that shows the current license, activates a typed key and unbinds an
 * active license. The constructor fixes the UI language before the XAML loads, then reads the
 * license service's snapshot and shapes the panels and buttons from it. Activation and unbinding
 * both call into the service and go through SetProcessingState, which locks the inputs while a
 * call runs. Each time the service returns, the result is copied into _currentSnapshot and Result.
 * The closing handler refuses to close while the service reports no license, unless the close
 * comes from the primary button.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using pridevio.Licensing;
using pridevio.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Globalization;
using Windows.System;

namespace pridevio.Windows;

public sealed partial class LicenseActivationDialog : ContentDialog
{
    /// <summary>
    /// Taken from the running app in the constructor; the constructor throws instead of leaving it
    /// null.
    /// </summary>
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Local copy of the service snapshot; button enabling, closeability and the primary-click
    /// shortcut all read this instead of the live service.
    /// </summary>
    private LicenseSnapshot? _currentSnapshot;
    /// <summary>
    /// Re-entry guard: while true, ActivateLicense returns false at once and UpdateButtonStates
    /// disables both buttons.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// Only UpdateDialogCloseability reads this; OnDialogClosing checks the live service state and
    /// ignores it.
    /// </summary>
    private readonly bool _isRequired;

    /// <summary>
    /// Holds the snapshot after the latest activation attempt or unbind; it stays null if neither
    /// ran.
    /// </summary>
    public LicenseSnapshot? Result { get; private set; }

    public LicenseActivationDialog(string? languageTag = null, bool isRequired = false)
    {
        // The language is fixed before InitializeComponent and ApplyLocalization so that the
        // Translate calls resolve in it.
        var effectiveLanguage = NormalizeLanguageTag(languageTag);
        pridevio.Helpers.Messages.SetLanguage(effectiveLanguage);

        // Each setter has its own try so that a rejected tag in one place does not stop the other
        // two.
        try { Language = effectiveLanguage; } catch { }
        try { CultureInfo.CurrentUICulture = new CultureInfo(effectiveLanguage); } catch { }
        try { ApplicationLanguages.PrimaryLanguageOverride = effectiveLanguage; } catch { }

        InitializeComponent();
        ApplyLocalization();

        // Either missing dependency throws here, so every later member can use _licenseService
        // without a null check.
        var app = App.CurrentApp ?? throw new InvalidOperationException("Application instance is not initialized.");
        _licenseService = app.LicenseService ?? throw new InvalidOperationException("License service is not available.");

        // Refresh tray menu language to ensure consistency
        app.TrayService?.RefreshLanguage();

        _isRequired = isRequired;

        // Order matters: the snapshot must be loaded before button and close state are computed
        // from it, and UpdateDialogCloseability runs last so its choices win over
        // UpdateButtonStates.
        LoadCurrentLicenseState();
        UpdateButtonStates();
        UpdateDialogCloseability();
        Closing += OnDialogClosing;
    }

    private void ApplyLocalization()
    {
        // Sets the default texts; LoadCurrentLicenseState may replace the button texts afterwards
        // for a licensed state.
        Title = pridevio.Helpers.Messages.Translate("LicenseActivationDialog.Title");
        PrimaryButtonText = pridevio.Helpers.Messages.Translate("LicenseActivationDialog.PrimaryButtonText");
        CloseButtonText = pridevio.Helpers.Messages.Translate("LicenseActivationDialog.CloseButtonText");
        
        // Update UI labels
        LicenseInfoTitleText.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_LicenseInfoTitle.Text");
        StatusLabelText.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_StatusLabel.Text");
        ExpiryLabelText.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_ExpiryLabel.Text");
        EmailLabelText.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_EmailLabel.Text");
        ActivatedLabelText.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_ActivatedLabel.Text");
        InputLabel.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_InputLabel.Text");
        HelpText.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_HelpText.Text");
        // Guarded with a null check, unlike the other named elements above.
        if (DeactivateButtonText != null)
        {
            DeactivateButtonText.Text = pridevio.Helpers.Messages.Translate("LicenseActivationDialog_DeactivateButton.Text");
        }
    }

    private static string NormalizeLanguageTag(string? languageTag)
    {
        // Any non-blank tag is passed through unchanged and unvalidated; the CultureInfo
        // constructor in the caller may then throw, which its try swallows.
        if (!string.IsNullOrWhiteSpace(languageTag))
        {
            return languageTag;
        }

        return GetEffectiveLanguageTag();
    }

    /// <summary>
    /// Tries the app's language override first, then the current UI culture name, and falls back to
    /// "en-US" only if reading the culture throws.
    /// </summary>
    private static string GetEffectiveLanguageTag()
    {
        try
        {
            var storeLang = ApplicationLanguages.PrimaryLanguageOverride;
            if (!string.IsNullOrWhiteSpace(storeLang))
            {
                return storeLang;
            }
        }
        catch
        {
        }

        try
        {
            return CultureInfo.CurrentUICulture.Name;
        }
        catch
        {
            return "en-US";
        }
    }

    /// <summary>
    /// Chooses between three views. A licensed, active license shows its details with input hidden.
    /// Licensed but without an active license shows an error with input visible. An unlicensed
    /// state maps the service message to an error.
    /// </summary>
    private void LoadCurrentLicenseState()
    {
        _currentSnapshot = _licenseService.Snapshot;

        if (_currentSnapshot?.State.IsLicensed == true)
        {
            var hasValidLicense = _currentSnapshot.License?.IsActive ?? false;
            if (hasValidLicense)
            {
                ShowLicenseDetails(_currentSnapshot.License!);
                LicenseInputPanel.Visibility = Visibility.Collapsed;
                // Replaces the translated primary text set by ApplyLocalization with a fixed "OK";
                // a primary click in this state only closes the dialog.
                PrimaryButtonText = "OK";
                CloseButtonText = pridevio.Helpers.Messages.LicenseDialog.ButtonClose;
            }
            else
            {
                ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorInvalidLicenseEnterNew, InfoBarSeverity.Error);
                LicenseInputPanel.Visibility = Visibility.Visible;
            }
        }
        else
        {
            // The service's message text is matched by substring, so a device-mismatch reason is
            // recognized only if one of these three literals appears in it.
            if (_currentSnapshot?.State.Message?.Contains("не соответствует") == true ||
                _currentSnapshot?.State.Message?.Contains("device") == true ||
                _currentSnapshot?.State.Message?.Contains("bound to another") == true)
            {
                ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorDeviceMismatch, InfoBarSeverity.Error);
                LicenseInputPanel.Visibility = Visibility.Visible;
            }
            else if (!string.IsNullOrEmpty(_currentSnapshot?.State.Message))
            {
                ShowMessage(_currentSnapshot.State.Message, InfoBarSeverity.Error);
            }
        }
    }

    /// <summary>
    /// Fills the details card, formatting both timestamps in local time as day.month.year
    /// hours:minutes.
    /// </summary>
    private void ShowLicenseDetails(pridevio.Models.License license)
    {
        LicenseDetailsCard.Visibility = Visibility.Visible;

        if (license.IsActive)
        {
            StatusText.Text = pridevio.Helpers.Messages.LicenseDialog.StatusActive;
            StatusText.Foreground = (Brush)Application.Current.Resources["SystemFillColorSuccessBrush"];
        }
        else
        {
            StatusText.Text = pridevio.Helpers.Messages.LicenseDialog.StatusInactive;
            StatusText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        }

        if (license.ExpiresAt != null)
        {
            var localTime = license.ExpiresAt.Value.ToLocalTime();
            ExpiryText.Text = localTime.ToString("dd.MM.yyyy HH:mm");
        }
        else
        {
            // A missing expiry reads as perpetual only for an active license.
            ExpiryText.Text = license.IsActive
                ? pridevio.Helpers.Messages.LicenseDialog.ExpiryPerpetual  // ex: key doesn't expire
                : pridevio.Helpers.Messages.LicenseDialog.ExpiryNotSpecified;  // ex: license inactive / not specified
        }

        EmailText.Text = license.User?.Email ?? pridevio.Helpers.Messages.LicenseDialog.EmailNotSpecified;

        var activatedLocal = license.ActivatedAt?.ToLocalTime();
        ActivatedText.Text = activatedLocal?.ToString("dd.MM.yyyy HH:mm") ?? pridevio.Helpers.Messages.LicenseDialog.ActivatedDateNever;

        // Only shows the unbind button here; the unbind success path in DeactivateButton_Click is
        // where it is hidden again.
        if (license.IsActive)
        {
            DeactivateButton.Visibility = Visibility.Visible;
        }
    }

    private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateButtonStates();
    }

    private void LicenseKeyTextBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter && IsPrimaryButtonEnabled)
        {
            // Enter starts activation without awaiting it, and does not close the dialog on
            // success; after that, _currentSnapshot is licensed, so a later primary click just
            // closes.
            _ = ActivateLicense();
            e.Handled = true;
        }
    }

    private void UpdateButtonStates()
    {
        if (_isProcessing)
        {
            IsPrimaryButtonEnabled = false;
            IsSecondaryButtonEnabled = false;
            return;
        }

        // Counts letters and digits only, so separators do not count; "ABCD-EFGH-IJ" has 10 and
        // passes, "ABCD-EFGH-I" has 9 and fails.
        var hasText = LicenseKeyTextBox.Text.Where(char.IsLetterOrDigit).ToArray() is { Length: > 0 } chars &&
                   !(chars.Length < 10);

        // A licensed snapshot keeps the primary button usable even with an empty box, since the
        // primary button then only closes.
        IsPrimaryButtonEnabled = _currentSnapshot?.State.IsLicensed == true || hasText;
        IsSecondaryButtonEnabled = true;
    }

    private async void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Licensed: return without cancelling, so the click closes the dialog normally.
        if (_currentSnapshot?.State.IsLicensed == true)
        {
            return;
        }

        // The deferral holds the dialog open across the await, and Cancel starts true so that a
        // failed activation keeps it open.
        var deferral = args.GetDeferral();
        args.Cancel = true;

        try
        {
            var success = await ActivateLicense();
            if (success)
            {
                // Clearing Cancel and calling Hide closes the dialog; OnDialogClosing lets it
                // through because the service now reports a license.
                args.Cancel = false;
                Hide();
            }
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async Task<bool> ActivateLicense()
    {
        if (_isProcessing) return false;

        // The key is cleaned and regrouped first; input with no letters or digits becomes empty
        // and stops at the message below.
        var licenseKey = NormalizeLicenseKey(LicenseKeyTextBox.Text);

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorEnterKey, InfoBarSeverity.Error);
            return false;
        }

        // Writes the grouped form back so the box shows the exact key sent; skipped when already
        // identical.
        if (!string.Equals(LicenseKeyTextBox.Text, licenseKey, StringComparison.Ordinal))
        {
            LicenseKeyTextBox.Text = licenseKey;
        }

        SetProcessingState(true);
        ShowMessage(pridevio.Helpers.Messages.LicenseActivating, InfoBarSeverity.Informational);

        try
        {
            var snapshot = await _licenseService.ActivateAsync(licenseKey);

            Result = snapshot;
            _currentSnapshot = snapshot;

            if (snapshot.State.IsLicensed)
            {
                ShowMessage(pridevio.Helpers.Messages.LicenseDialog.MessageActivationSuccess, InfoBarSeverity.Success);

                // Keeps the success message on screen for one second before the caller hides the
                // dialog.
                await Task.Delay(1000);

                return true;
            }
            else
            {
                // Failure reasons are again recognized by substring, in order: binding markers
                // first, then invalid-key markers, then the raw service message or a generic
                // failure text.
                if (snapshot.State.Message?.Contains("не соответствует") == true ||
                    snapshot.State.Message?.Contains("device") == true ||
                    snapshot.State.Message?.Contains("bound to another") == true ||
                    snapshot.State.Message?.Contains("уже привязан") == true)
                {
                    ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorAlreadyBound, InfoBarSeverity.Error);
                }
                else if (snapshot.State.Message?.Contains("Недействительный") == true ||
                         snapshot.State.Message?.Contains("Invalid") == true)
                {
                    ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorInvalidKey, InfoBarSeverity.Error);
                }
                else
                {
                    ShowMessage(snapshot.State.Message ?? pridevio.Helpers.Messages.LicenseDialog.ErrorActivationFailed, InfoBarSeverity.Error);
                }

                return false;
            }
        }
        catch (Exception ex)
        {
            // The first matching arm wins. For example, a message containing both "Invalid
            // license" and "network" maps to the invalid-key text. Unmatched messages are shown
            // raw, and longer ones are cut to 100 characters plus "...".
            var friendlyMessage = ex.Message switch
            {
                var msg when msg.Contains("Недействительный") || msg.Contains("Invalid license") => pridevio.Helpers.Messages.LicenseDialog.ErrorInvalidKey,
                var msg when msg.Contains("уже привязан") || msg.Contains("already bound") => pridevio.Helpers.Messages.LicenseDialog.ErrorAlreadyBound,
                var msg when msg.Contains("Unexpected server response") || msg.Contains("JsonException") => pridevio.Helpers.Messages.LicenseDialog.ErrorUnexpectedResponse,
                var msg when msg.Contains("network") || msg.Contains("connection") => pridevio.Helpers.Messages.LicenseDialog.ErrorConnectionProblem,
                _ => ex.Message.Length > 100 ? ex.Message[..100] + "..." : ex.Message
            };

            ShowMessage(friendlyMessage, InfoBarSeverity.Error);
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the inputs are always unlocked
            // again.
            SetProcessingState(false);
        }
    }

    /// <summary>
    /// Keeps only letters and digits, uppercases them and joins groups of four with dashes. For
    /// example, "abcd efgh1" becomes "ABCDEFGH1"; that is 9 characters, so (9+3)/4 gives 3 groups
    /// and the result is "ABCD-EFGH-1".
    /// </summary>
    private static string NormalizeLicenseKey(string input)
    {
        var cleaned = new string(input.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        // Four or fewer characters come back ungrouped, with no dash.
        if (cleaned.Length <= 4)
            return cleaned;

        var groups = Enumerable.Range(0, (cleaned.Length + 3) / 4)
            .Select(i => cleaned.Skip(i * 4).Take(4))
            .Select(chars => string.Concat(chars));

        return string.Join("-", groups);
    }

    private static void AppendUnbindLog(string path, string text)
    {
        // Writes nothing when diagnostics are off.
        if (!DiagnosticService.IsEnabled) return;
        File.AppendAllText(path, text);
    }

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        var logPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PRIDEVIO", "unbind_debug.log");
        // The folder is created on every click, whether or not diagnostics are enabled.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath)!);
        
        AppendUnbindLog(logPath, $"\n[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] DeactivateButton_Click called\n");

        // Two-click confirmation keyed on the button's label: the first click swaps in the confirm
        // text for five seconds, and only a click while that text shows proceeds.
        if (DeactivateButton.Content?.ToString() != pridevio.Helpers.Messages.LicenseDialog.UnbindConfirmTitle)
        {
            DeactivateButton.Content = pridevio.Helpers.Messages.LicenseDialog.UnbindConfirmTitle;
            ShowMessage(pridevio.Helpers.Messages.LicenseDialog.UnbindConfirmMessage, InfoBarSeverity.Warning);
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Waiting for confirmation\n");
            
            await Task.Delay(5000);
            
            // Restores the label after the window, even if a second click already started the
            // unbind.
            DeactivateButton.Content = pridevio.Helpers.Messages.LicenseDialog.ButtonUnbindLicense;
            return;
        }
        
        DeactivateButton.Content = pridevio.Helpers.Messages.LicenseDialog.ButtonUnbindLicense;
        
        AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] User confirmed by clicking again\n");

        AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Starting deactivation\n");

        SetProcessingState(true);
        ShowMessage(pridevio.Helpers.Messages.LicenseDialog.MessageUnbinding, InfoBarSeverity.Informational);

        try
        {
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Calling _licenseService.ResetAsync()\n");
            await _licenseService.ResetAsync();
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ResetAsync completed successfully\n");

            ShowMessage(pridevio.Helpers.Messages.LicenseDialog.MessageUnbindSuccess, InfoBarSeverity.Success);
            // The snapshot is re-read from the service after the reset rather than built here.
            _currentSnapshot = _licenseService.Snapshot;
            Result = _currentSnapshot;

            LicenseDetailsCard.Visibility = Visibility.Collapsed;
            LicenseInputPanel.Visibility = Visibility.Visible;
            DeactivateButton.Visibility = Visibility.Collapsed;
            PrimaryButtonText = pridevio.Helpers.Messages.LicenseDialog.ButtonActivate;
            IsPrimaryButtonEnabled = false;

            LicenseKeyTextBox.Text = "";
            MessageInfoBar.IsOpen = false;

            // _isProcessing is still true here, so this disables both buttons; the final button
            // state comes from SetProcessingState(false) in finally, which runs with an empty box.
            UpdateButtonStates();

            // For an unlicensed snapshot this clears the close text and enables the primary
            // button, until the finally block recomputes the enabling.
            UpdateDialogCloseability();

            // Lets the closed info bar settle before the follow-up prompt replaces it.
            await Task.Delay(500);

            ShowMessage(pridevio.Helpers.Messages.LicenseDialog.MessageUnboundEnterKey, InfoBarSeverity.Informational);

            LicenseKeyTextBox.Focus(FocusState.Programmatic);
        }
        catch (InvalidOperationException opEx)
        {
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] InvalidOperationException: {opEx.Message}\n{opEx.StackTrace}\n");
            var msg = opEx.Message;
            // Keeps only the text after the first colon, trimmed; for example, "Reset failed:
            // server refused" becomes "server refused".
            if (msg.Contains(":"))
            {
                msg = msg.Substring(msg.IndexOf(":") + 1).Trim();
            }
            ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorUnbindFailed(msg), InfoBarSeverity.Error);
        }
        catch (Exception ex)
        {
            AppendUnbindLog(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Exception: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n");
            ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorUnbindFailedGeneric, InfoBarSeverity.Error);
        }
        finally
        {
            SetProcessingState(false);
        }
    }

    /// <summary>
    /// Single switch for busy state: toggles the progress ring and locks the key box and unbind
    /// button, then recomputes the dialog buttons.
    /// </summary>
    private void SetProcessingState(bool processing)
    {
        _isProcessing = processing;
        ProgressIndicator.IsActive = processing;
        ProgressIndicator.Visibility = processing ? Visibility.Visible : Visibility.Collapsed;
        LicenseKeyTextBox.IsEnabled = !processing;
        DeactivateButton.IsEnabled = !processing;

        UpdateButtonStates();
    }

    /// <summary>
    /// One shared info bar, so each call replaces the previous message and severity.
    /// </summary>
    private void ShowMessage(string message, InfoBarSeverity severity)
    {
        MessageInfoBar.Message = message;
        MessageInfoBar.Severity = severity;
        MessageInfoBar.IsOpen = true;
    }

    /// <summary>
    /// A close button appears only when licensed and the dialog was not opened as required;
    /// otherwise its text is cleared, which hides it.
    /// </summary>
    private void UpdateDialogCloseability()
    {
        if (_currentSnapshot?.State.IsLicensed == true && !_isRequired)
        {
            CloseButtonText = pridevio.Helpers.Messages.LicenseDialog.ButtonClose;
            IsSecondaryButtonEnabled = true;
        }
        else
        {
            CloseButtonText = "";
            IsSecondaryButtonEnabled = false;
            IsPrimaryButtonEnabled = true;
        }
    }

    private void OnDialogClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        // Blocks any close other than the primary button while the live service is unlicensed,
        // whatever _isRequired says, and explains why in the info bar.
        if (_licenseService.Snapshot?.State.IsLicensed != true && args.Result != ContentDialogResult.Primary)
        {
            args.Cancel = true;
            ShowMessage(pridevio.Helpers.Messages.LicenseDialog.ErrorRequiresActivation, InfoBarSeverity.Warning);
        }
    }
}
