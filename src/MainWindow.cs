/*
 * Handles the license part of the main window, the interface language and the window geometry.
 * License text helpers turn snapshot data into localized lines. The gate and the activation dialog
 * share the _licenseGateActive, _licenseRefreshRunning and _gateActivationRunning flags, so only one
 * prompt can be open at a time. Changing the language saves the choice, applies it, and then
 * RefreshUIStrings pushes every localized text, combo list and automation name back into the
 * controls. The sizing methods convert between effective pixels and device pixels using the
 * rasterization scale and the measured frame width. Restore clamps saved bounds to the current
 * work area, and save records only the restored frame.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Point = System.Drawing.Point;
using Keys = System.Windows.Forms.Keys;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;

namespace pridevio
{
    public sealed partial class MainWindow
    {
        private string FormatLicenseExpiry(Models.License? license)
        {
            // A null license and a license without ExpiresAt both fall through to the "no expiry"
            // text.
            var expiresAt = license?.ExpiresAt;
            if (expiresAt.HasValue == true)
            {
                var expiresAtUtc = expiresAt.Value;
                // An Unspecified kind is taken as UTC so that ToLocalTime shifts it. For example,
                // 12:00 Unspecified becomes 12:00 UTC, which is 15:00 at UTC+3. A Local value goes
                // through ToLocalTime unchanged.
                var utcValue = expiresAtUtc.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(expiresAtUtc, DateTimeKind.Utc)
                    : expiresAtUtc;
                var localExpiry = utcValue.ToLocalTime();
                return FormatString("MainWindow_LicenseExpiresAt", localExpiry);
            }

            return GetString("MainWindow_LicenseNoExpiry");
        }

        private string FormatLicenseUser(UserInfo? user)
        {
            if (user == null)
            {
                return GetString("MainWindow_LicenseUserUnknown");
            }

            // Builds the display from the non-blank Name, Company and Email, in that order, joined
            // by the localized separator. For example, a blank name, company "A" and email "b"
            // give "A" + separator + "b".
            var display = string.Empty;

            if (!string.IsNullOrWhiteSpace(user.Name))
            {
                display = user.Name;
            }

            if (!string.IsNullOrWhiteSpace(user.Company))
            {
                // display is either empty or a non-blank value, so an empty check is enough to
                // decide whether a separator is needed.
                display = string.IsNullOrEmpty(display)
                    ? user.Company
                    : display + GetString("MainWindow_UserInfoSeparator") + user.Company!;
            }

            if (!string.IsNullOrWhiteSpace(user.Email))
            {
                display = string.IsNullOrEmpty(display)
                    ? user.Email
                    : display + GetString("MainWindow_UserInfoSeparator") + user.Email!;
            }

            // If all three fields are blank, this uses the same "unknown" text as a null user.
            return string.IsNullOrEmpty(display)
                ? GetString("MainWindow_LicenseUserUnknown")
                : FormatString("MainWindow_LicenseUser", display);
        }

        private string FormatLicenseLastCheck(DateTime? lastCheckedUtc)
        {
            if (!lastCheckedUtc.HasValue)
            {
                return GetString("MainWindow_LicenseLastCheckUnknown");
            }

            var value = lastCheckedUtc.Value;
            // Uses the same Unspecified-as-UTC rule as the expiry formatter, so both times show in
            // the same local frame.
            var utcValue = value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                : value;
            var localValue = utcValue.ToLocalTime();

            return FormatString("MainWindow_LicenseLastCheck", localValue);
        }

        private void SetLicenseLoading(bool isLoading)
        {
            // The flag is set at once on the calling thread. The button change is queued on the
            // dispatcher, so this method can be called off the UI thread. If _ui is null, only the
            // flag changes.
            _licenseProgressRingActive = isLoading;
            _ui?.TryEnqueue(() =>
            {
                ActivateLicenseButton.IsEnabled = !isLoading;
            });
        }

        /// <summary>
        /// License gate: while the app is unlicensed, the gate shows the conversion or activation
        /// dialog again after each dismissal until a license is held or an update is required.
        /// </summary>
        private async Task EnforceLicenseGateAsync()
        {
            // Prevent duplicate dialogs (e.g. license-lost event + loss-wait task both firing).
            // RunLicenseGateAsync holds _licenseGateActive while it runs.
            if (_licenseGateActive)
                return;

            if (_isLicensed)
                return;

            // Yields before showing anything. If a license refresh finishes in the meantime,
            // the check below skips the dialog.
            await Task.Yield();
            if (_isLicensed)
                return;

            // The gate shows the conversion dialog for an expired licence and the activation
            // dialog otherwise, verifies between passes and resumes the work once licensed.
            await RunLicenseGateAsync();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PossiblyNullReferenceException")]
        private void FocusContentBeforeLicenseDialog(bool beforeClose = false)
        {
            // Every path sets result, and some also set reason. Both end up in one log entry, so a
            // focus failure is recorded instead of thrown.
            string result;
            string? reason = null;
            try
            {
                var xamlRoot = Content?.XamlRoot;
                var contentIsland = xamlRoot?.ContentIsland;
                if (xamlRoot == null || contentIsland == null)
                {
                    result = "skipped";
                    reason = "no-xamlroot";
                }
                else if (!beforeClose && IsContentDialogOpen(xamlRoot))
                {
                    result = "skipped";
                    reason = "dialog-open";
                }
                else
                {
                    var focusController = Microsoft.UI.Input.InputFocusController.GetForIsland(contentIsland);
                    if (focusController == null)
                    {
                        result = "failed";
                        reason = "no-controller";
                    }
                    else if (focusController.HasFocus)
                    {
                        result = "already";
                    }
                    else if (focusController.TrySetFocus())
                    {
                        result = "moved";
                    }
                    else
                    {
                        result = "failed";
                        reason = "false";
                    }
                }
            }
            catch (Exception ex)
            {
                result = "failed";
                reason = ex.GetType().Name;
            }

            if (beforeClose)
            {
                // Close-time calls are tagged "close", or "close-<reason>", so they can be told
                // apart from pre-open calls in the log.
                reason = reason == null ? "close" : "close-" + reason;
            }

            LogDialog("license-focus", result, reason);
        }

        private static bool IsContentDialogOpen(Microsoft.UI.Xaml.XamlRoot xamlRoot)
        {
            try
            {
                // Returns true as soon as any open popup hosts a ContentDialog. If the enumeration
                // throws, the method returns false.
                foreach (var popup in Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
                {
                    if (popup.Child is Microsoft.UI.Xaml.Controls.ContentDialog)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

#if OLDER_REPEAT // older copy; the dialog that activates is in MainWindow.ActivationAndUpdateDialogs.xaml.cs (README)
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PossiblyNullReferenceException")]
        private async Task<bool> ShowLicenseActivationDialogAsync(bool isRequired = false, bool quiet = false)
        {
            // Only one license prompt at a time. An open dialog, another activation or a running
            // refresh makes this return false without showing anything.
            if (IsContentDialogOpen(Content!.XamlRoot!) || _licenseRefreshRunning || _gateActivationRunning)
            {
                if (!quiet)
                {
                    LogDialog("license-activation", "skipped", "dialog-open");
                }

                return false;
            }

            _licenseRefreshRunning = true;
            if (quiet)
            {
                // The gate flag is set only for quiet calls, so a user-triggered prompt does not
                // mark the gate as running.
                _gateActivationRunning = true;
            }

            var shown = false;
            try
            {
                SetLicenseLoading(false);
                FocusContentBeforeLicenseDialog();

                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = GetString("MainWindow_ActivateLicenseTitle"),
                    PrimaryButtonText = GetString("MainWindow_ActivateLicensePrimary"),
                    SecondaryButtonText = GetString("MainWindow_RefreshLicenseButton"),
                    CloseButtonText = isRequired
                        ? GetString("Common_Close") ?? "Close"
                        : GetString("MainWindow_LicenseDialogClose"),
                    XamlRoot = Content.XamlRoot,
                    DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary
                };

                // With no snapshot yet, the status line shows the "none" text instead of a mapped
                // state.
                string displayStatus = (_currentLicenseSnapshot != null)
                    ? LicenseStateLabelMapper.MapForUi(_currentLicenseSnapshot.State)
                    : GetString("MainWindow_LicenseNone");
                string statusLine = FormatString("MainWindow_LicenseStatus", displayStatus);
                string machineLine = FormatString("MainWindow_LicenseMachineId", Constants.Identifier.HardwareId);
                const string developerInfo = "\n\nGitHub: https://code.example/labelapp\nSupport: https://labelapp.example/support\nTelegram: https://chat.example/labelapp";

                var licenseTextBlock = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = $"{GetString("MainWindow_ActivateLicenseInstructions")}\n{statusLine}\n{machineLine}{developerInfo}",
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                };
                dialog.Content = licenseTextBlock;

                // Set just before ShowAsync, so that an exception thrown while the dialog is being
                // built is reported as "not shown".
                shown = true;
                var result = await dialog.ShowAsync();
                // Only the primary button counts as success. The secondary (refresh) button, the
                // close button and a dismissal all return false.
                return result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
            }
            catch (Exception ex)
            {
                ReportLicenseActivationError(ex, quiet, !shown);
                return false;
            }
            finally
            {
                if (quiet)
                {
                    _gateActivationRunning = false;
                }

                // Cleared last in finally, so the next prompt can open even if ShowAsync threw.
                _licenseRefreshRunning = false;
                LogLicenseUi("prompt-activation");
            }
        }
#endif

        private void ReportLicenseActivationError(Exception ex, bool quiet, bool notShown)
        {
            // An explicit user action gets a logged error plus a visible message with the stack
            // trace. The silent gate path only logs.
            if (!quiet)
            {
                pridevio.Helpers.DiagLog.Error("UI.license-activation", ex);
                ShowErrorMessage("License activation error", ex.Message + "\n" + ex.StackTrace);
                return;
            }

            var now = Environment.TickCount64;
            // long.MinValue means nothing has been logged yet. After that, repeats are dropped
            // until GateNotShownVerifyInterval has passed since the last logged error, measured
            // with the monotonic TickCount64.
            if (_gateActivationErrorLoggedMs != long.MinValue)
            {
                var elapsed = now - _gateActivationErrorLoggedMs;
                if (elapsed < (long)pridevio.Helpers.Constants.License.GateNotShownVerifyInterval.TotalMilliseconds)
                {
                    return;
                }
            }

            _gateActivationErrorLoggedMs = now;
            if (notShown)
            {
                LogDialog("license-activation", "not-shown", ex.GetType().Name);
            }

            pridevio.Helpers.DiagLog.Error("UI.license-activation", ex);
        }

        private async void ActivateLicenseButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Refreshes first, so the branch below sees the current _isLicensed value.
            await RefreshLicenseAsync(showStatus: true, reason: "user-license-button");
            if (_isLicensed)
            {
                // An already licensed user gets the optional prompt, with quiet off, so conflicts
                // and errors are reported.
                await ShowLicenseActivationDialogAsync(isRequired: false, quiet: false);
            }
            else
            {
                await EnforceLicenseGateAsync();
            }
        }

        private async void RefreshLicenseButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await RefreshLicenseAsync(showStatus: true, reason: "user-refresh");
        }

        private void WindowWidthStates_CurrentStateChanged(object sender, Microsoft.UI.Xaml.VisualStateChangedEventArgs e)
        {
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PossiblyNullReferenceException")]
        private async void ResetLicenseButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // After ConfigureAwait(false), the rest of this handler can continue off the UI
            // thread. That is why the lines below queue UI work or go through SetLicenseLoading.
            bool confirmed = await DialogHelper.ShowConfirmationAsync(
                GetString("MainWindow_ResetLicenseTitle"),
                GetString("MainWindow_ResetLicenseContent"),
                Content.XamlRoot,
                GetString("Common_Reset.Text"),
                GetString("Common_Cancel.Text")).ConfigureAwait(false);
            LogDialog("license-reset", confirmed ? "confirmed" : "cancelled");

            if (!confirmed)
            {
                return;
            }

            // Queued on the dispatcher before the reset starts, so the loss-wait state is reset on
            // the UI thread.
            _ui.TryEnqueue(() => _lossWait.ResetResume());
            SetLicenseLoading(true);
            try
            {
                await _licenseService.ResetAsync().ConfigureAwait(false);
                // The service snapshot is applied right after the reset completes, so the UI
                // reflects the reset state and not the earlier cached one.
                ApplyLicenseSnapshot(_licenseService.Snapshot);
                ShowLicenseStatus(Messages.LicenseReset, InfoBarSeverity.Warning);
            }
            catch (Exception)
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

        private void ShowLicenseStatus(string message, InfoBarSeverity severity)
        {
            // If the license is in a lost state, trigger the monitor-stop side-effect.
            var snapshot = _currentLicenseSnapshot;
            if (snapshot != null && IsLicenseLostState(snapshot.State.Kind))
            {
                StopAllMonitorsForLicenseLoss(snapshot.State.Kind);
            }

            // The message goes to the licence line in the footer, with the expiry below it and
            // the badge in the severity's style.
            RunOnUi(() =>
            {
                LicenseStatusText.Text = message;
                LicenseExpiryText.Text = FormatLicenseExpiry(_currentLicenseSnapshot?.License);
                LicenseExpiryText.ClearValue(TextBlock.ForegroundProperty);
                LicenseStatusBadge.Style = TryGetAppResource<Microsoft.UI.Xaml.Style>(severity switch
                {
                    InfoBarSeverity.Error => "CriticalIconInfoBadgeStyle",
                    InfoBarSeverity.Warning => "CautionIconInfoBadgeStyle",
                    InfoBarSeverity.Success => "SuccessIconInfoBadgeStyle",
                    _ => "InformationalIconInfoBadgeStyle",
                }) ?? LicenseStatusBadge.Style;
                LicenseStatusBadge.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            });
        }

        private void HideLicenseStatus()
        {
            RunOnUi(() =>
            {
                LicenseStatusText.Text = string.Empty;
                LicenseExpiryText.Text = string.Empty;
                LicenseStatusBadge.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            });
        }

        /// <summary>Inline on the UI thread, queued from any other.</summary>
        private void RunOnUi(Action action)
        {
            if (_ui == null || _ui.HasThreadAccess) action();
            else _ui.TryEnqueue(() => action());
        }

        private static InfoBarSeverity InferLicenseSeverity(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return InfoBarSeverity.Informational;
            }

            // Lowercases with the invariant culture, so the keyword match does not depend on case.
            var normalized = message.ToLowerInvariant();
            var matchers = new[]
            {
                LicenseErrorKeywords.Any(keyword => normalized.Contains(keyword)),
                LicenseWarningKeywords.Any(keyword => normalized.Contains(keyword)),
                LicenseInfoKeywords.Any(keyword => normalized.Contains(keyword))
            };

            // Priority is error, then warning, then info. For example, a message that matches both
            // an error and a warning keyword is Error. A message that matches nothing stays
            // Informational.
            return matchers[0] ? InfoBarSeverity.Error :
                   matchers[1] ? InfoBarSeverity.Warning :
                   matchers[2] ? InfoBarSeverity.Success :
                   InfoBarSeverity.Informational;
        }

        private void LoadLogo()
        {
            try
            {
                // Check if it's Christmas season (December or January)
                var now = DateTime.Now;
                bool isChristmasSeason = (now.Month == 12 || now.Month == 1);
                
                string logoFileName = isChristmasSeason ? "logo_christmas.png" : "logo.png";
                
                // Try Christmas logo first if it's the season, fallback to normal logo
                var assetsPath = Path.Combine(AppContext.BaseDirectory, "Assets", logoFileName);
                if (!File.Exists(assetsPath))
                {
                    // Fallback to normal logo if Christmas logo doesn't exist
                    assetsPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
                }
                
                // If neither file exists, LogoImage.Source is left as it was.
                if (File.Exists(assetsPath))
                {
                    var uri = new Uri(assetsPath, UriKind.Absolute);
                    LogoImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(uri);
                }
            }
            catch (Exception ex)
            {
                // Silently fail if logo cannot be loaded
                System.Diagnostics.Debug.WriteLine($"Failed to load logo: {ex.Message}");
            }
        }

        private void InitializeVersionDisplay()
        {
            try
            {
                // Use the new full version string from UpdateInfo
                var versionDisplay = Models.UpdateInfo.FullVersionString;
                // On success, the version text follows the app name with a separator, for example
                // " • v" plus the full version string.
                VersionText.Text = $" • v{versionDisplay}";
            }
            catch (Exception ex)
            {
                // Fallback to hardcoded version if version reading fails
                VersionText.Text = " • v0.8.8";
                System.Diagnostics.Debug.WriteLine($"Failed to load version: {ex.Message}");
            }
        }

        private void InitializeLanguageSelector()
        {
            try
            {
                // Get the preferred language from settings (already loaded at this point)
                string? preferredLanguage = _settingsService.Settings.PreferredLanguage;
                string selectedLanguage;
                
                // If no preferred language is set, use the system language
                if (!string.IsNullOrEmpty(preferredLanguage))
                {
                    selectedLanguage = preferredLanguage;
                }
                else
                {
                    // Detect system language and default to Russian if system is Russian, otherwise English
                    var systemCulture = System.Globalization.CultureInfo.CurrentUICulture;
                    // Any culture whose name starts with "ru", such as "ru-RU" or "ru-UA", picks
                    // Russian. Every other culture falls back to en-US.
                    bool isRussian = systemCulture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
                    selectedLanguage = isRussian ? "ru-RU" : "en-US";
                }
                
                // Apply the language
                SetResourceLanguage(selectedLanguage);
                
                // Set the UI selection
                if (selectedLanguage == "ru-RU")
                {
                    // These indexes must match the item order in the selector: Russian first,
                    // English second. A saved tag other than "ru-RU" selects English.
                    LanguageSelector.SelectedIndex = 0;
                }
                else // English or unknown
                {
                    LanguageSelector.SelectedIndex = 1;
                }
                
                // Add event handler
                LanguageSelector.SelectionChanged += LanguageSelector_SelectionChanged;
            }
            catch (Exception ex)
            {
                // Fail silently
                System.Diagnostics.Debug.WriteLine($"Failed to initialize language selector: {ex.Message}");
            }
        }

        private void LanguageSelector_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            // Skip if we're still initializing (this prevents wrong language from overwriting)
            if (_isInitializing)
            {
                return;
            }
            
            // Apply the selected language and save to settings
            try
            {
                if (sender is ComboBox comboBox)
                {
                    if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                    {
                        // The item's Tag holds the culture name that is saved and applied. An item
                        // without a Tag changes nothing.
                        string? tag = selectedItem.Tag as string;
                        if (!string.IsNullOrEmpty(tag))
                        {
                            // Save the new language preference
                            _settingsService.Settings.PreferredLanguage = tag;
                            // The preference is saved before the language is applied, so the
                            // choice survives even if the UI refresh below fails.
                            _settingsService.Save();
                            
                            // Apply the language
                            SetResourceLanguage(tag);
                            
                            // Update UI immediately
                            RefreshUIStrings();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fail silently
            }
        }

        private void RefreshUIStrings()
        {
            // Called after SetResourceLanguage, because every GetString below reads the language
            // that is active at that moment.
            UpdatePrintPauseTexts();
            UpdateRatePromptTexts();

            // Window Title
            Title = GetString("MainWindow_WindowTitle");

            // Profile combo (re-load items + selection so business names appear dynamically)
            LoadProfileComboBox();

            // Check Update Link
            UpdateUIElement("MainWindow_CheckUpdateLink.Content", text => CheckUpdateLink.Content = text);

            // Welcome Text
            UpdateUIElement("MainWindow_WelcomeText.Text", text => WelcomeTextBlock.Text = text);

            // Capture Area
            UpdateUIElement("MainWindow_CaptureAreaTitle.Text", text => CaptureAreaTitle.Text = text);
            UpdateUIElement("MainWindow_PrinterTitle.Text", text => PrinterTitle.Text = text);
            UpdateUIElement("MainWindow_PrintSpeedModeLabel.Text", text => PrintSpeedModeLabel.Text = text);

            // Printer Buttons
            UpdateUIElement("MainWindow_PrinterSettingsButtonText.Text", text => PrinterSettingsButtonTextBlock.Text = text);
            UpdateUIElement("MainWindow_TestPrintButtonText.Text", text => TestPrintButtonTextBlock.Text = text);
            UpdateUIElement("MainWindow_PreviewCaptureButtonText.Text", text => PreviewCaptureButtonTextBlock.Text = text);

            // Label Size Section
            UpdateUIElement("MainWindow_LabelSizeTitle.Text", text => LabelSizeTitle.Text = text);
            UpdateUIElement("MainWindow_CustomWidthLabel.Text", text => CustomWidthLabel.Text = text);
            UpdateUIElement("MainWindow_CustomHeightLabel.Text", text => CustomHeightLabel.Text = text);

            // Hot Keys Section
            UpdateUIElement("MainWindow_HotkeysTitle.Text", text => HotKeysTitle.Text = text);
            UpdateUIElement("MainWindow_HotkeysStartStopLabel.Text", text => StartStopHotkeyText.Text = text);
            UpdateUIElement("MainWindow_HotkeysReprintLabel.Text", text => ReprintHotkeyText.Text = text);
            UpdateUIElement("MainWindow_ConfigureButton.Content", text =>
            {
                ConfigureStartStopHotKeyButton.Content = text;
                ConfigureReprintHotKeyButton.Content = text;
            });

            // Update hotkey displays (these use _settingsService so they'll show correct values)
            UpdateHotKeyTexts();

            // Print Range Section
            UpdateUIElement("MainWindow_PrintRangeLabel.Text", text => PrintRangeLabel.Text = text);
            UpdateUIElement("MainWindow_PrintRangeHint.Text", text => PrintRangeHint.Text = text);
            UpdateUIElement("MainWindow_PrintRangeFrom.Text", text => PrintRangeFromText.Text = text);
            UpdateUIElement("MainWindow_PrintRangeTo.Text", text => PrintRangeToText.Text = text);

            IgnoreHyphenText.Text = IgnoreHyphenLabelText();
            IgnoreHyphenExample.Text = GetString("MainWindow_IgnoreHyphenExample");
            UpdateOzonLabelTexts();

            // Control Section
            UpdateUIElement("MainWindow_ControlTitle.Text", text => ManagementTitle.Text = text);

            // Update StatusTextBlock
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
                // For the capture profile, a running capture shows "waiting". A pending
                // not-resumed notice takes precedence over the plain "stopped" text.
                StatusTextBlock.Text = _captureService.IsCapturing
                    ? GetString("MainWindow_ControlStatus_Waiting")
                    : _captureNotResumedNotice
                        ? GetCaptureNotResumedText()
                        : GetString("MainWindow_StatusStopped");
            }

            // The button caption follows the active profile's running state, so it shows the
            // action a click will perform.
            StartStopText.Text = GetString(IsActiveProfileRunning() ? "MainWindow_StopButtonText" : "MainWindow_StartButtonText");

            // Help Panel
            UpdateUIElement("MainWindow_HelpSubtitle.Text", text => HelpSubtitleText.Text = text);
            UpdateUIElement("MainWindow_ReportIssueText.Text", text => ReportIssueText.Text = text);
            UpdateUIElement("MainWindow_ContactLinkText.Text", text => ContactLinkText.Text = text);

            // License Section
            UpdateUIElement("MainWindow_LicenseManageButton.Text", text => LicenseManageButtonText.Text = text);

            // Refresh all ComboBoxes which contain hardcoded text
            PopulatePrintSpeedModeComboBox();
            SyncPrintSpeedModeComboBox();
            LoadSizePresets();

            PopulateOrientationComboBox();
            SyncOrientationControls();

            PopulateLabelAppearanceControls();

            // Apply profile-specific UI (updates combo selection and tooltips)
            ApplyProfileUI(_settingsService.Settings.SelectedProfile);
            UpdateOzonInstallPanel();

            UpdateControlButtonState();
            UpdateLicenseUI();
            UpdateCaptureAreaStatus();
            UpdatePrintSpeedModeStatus();

            // Automation names track the localized visible labels.
            UpdateAutomationNames();

            // Tray text follows the active language on the existing refresh path.
            (Microsoft.UI.Xaml.Application.Current as App)?.TrayService?.RefreshLanguage();
        }

        private void UpdateAutomationNames()
        {
            try
            {
                // Each control takes a name and an optional help text. The two number boxes
                // combine the range label with their own "from" or "to" text.
                SetAutomationText(PrintOzonQrToggle, PrintOzonQrText.Text, PrintOzonQrExample.Text);
                SetAutomationText(ShelfReminderButton, GetString("MainWindow_HelperButtonA11yName"), null);
                SetAutomationText(IgnoreHyphenToggle, IgnoreHyphenText.Text, IgnoreHyphenExample.Text);
                SetAutomationText(MinPrintNumberBox, PrintRangeLabel.Text + " " + PrintRangeFromText.Text, PrintRangeHint.Text);
                SetAutomationText(MaxPrintNumberBox, PrintRangeLabel.Text + " " + PrintRangeToText.Text, PrintRangeHint.Text);
                SetAutomationText(PrinterComboBox, PrinterTitle.Text, null);
                SetAutomationText(PrintSpeedModeComboBox, PrintSpeedModeLabel.Text, null);
                SetAutomationText(PrinterSettingsButton, PrinterSettingsButtonTextBlock.Text, null);
                SetAutomationText(TestPrintButton, TestPrintButtonTextBlock.Text, null);
                SetAutomationText(SizePresetComboBox, GetString("TeachingTip_LabelSize.Title"), null);
                SetAutomationText(OrientationComboBox, GetString("MainWindow_OrientationLabel"), null);
                SetAutomationText(Rotate180ComboBox, GetString("MainWindow_Rotate180"), null);
                SetAutomationText(PreviewCaptureButton, PreviewCaptureButtonTextBlock.Text, null);
            }
            catch (Exception)
            {
            }
        }

        // Helper to safely update UI elements
        private void UpdateUIElement(string resourceKey, Action<string> updateAction)
        {
            try
            {
                // Any exception from the lookup or the setter is swallowed, so one missing key or
                // element does not stop the rest of the refresh.
                var value = GetString(resourceKey);
                updateAction(value);
            }
            catch (Exception)
            {
                // Fail silently if UI element not found
            }
        }

        private int WindowFrameWidthPx(Microsoft.UI.Windowing.AppWindow appWindow, double scale)
        {
            try
            {
                // The frame width is the outer width minus the client width, in device pixels. It
                // is accepted only if it is between 1 and round(64 × scale). For example, at scale
                // 1.5 a 16-px frame is kept, and a 200-px difference counts as 0.
                var frame = appWindow.Size.Width - appWindow.ClientSize.Width;
                return frame > 0 && frame <= (int)Math.Round(64d * scale) ? frame : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Converts a client width in effective pixels to an outer device width. For example, 720
        /// epx at scale 1.25 gives 900 px plus the frame.
        /// </summary>
        private int OuterWidthPx(Microsoft.UI.Windowing.AppWindow appWindow, double clientWidthEpx,
            double scale) =>
            (int)Math.Round(clientWidthEpx * scale) + WindowFrameWidthPx(appWindow, scale);

        /// <summary>
        /// Inverse of OuterWidthPx. For example, 916 px with a 16-px frame at scale 1.25 gives 720
        /// epx.
        /// </summary>
        private double ClientWidthEpx(Microsoft.UI.Windowing.AppWindow appWindow, int outerWidthPx,
            double scale) =>
            (outerWidthPx - WindowFrameWidthPx(appWindow, scale)) / scale;

        private void SetWindowSize()
        {
            try
            {
                var appWindow = GetAppWindow();
                if (appWindow == null)
                {
                    return;
                }

                if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter overlapped)
                {
                    // Resizing and maximizing are enabled before sizing, for both the restored and
                    // the computed path.
                    overlapped.IsResizable = true;
                    overlapped.IsMaximizable = true;
                }

                // Check if we have stored window bounds
                if (_settingsService.Settings.WindowBounds != null)
                {
                    // Restore previous window size and position
                    RestoreWindowBounds();
                    // Saved bounds take precedence. The responsive default size below is used only
                    // when none are stored.
                    return;
                }

                // Get the display area containing this window
                var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                    appWindow.Id,
                    Microsoft.UI.Windowing.DisplayAreaFallback.Primary);

                if (displayArea == null)
                {
                    return;
                }

                // Get the working area (excludes taskbar)
                var workArea = displayArea.WorkArea;
                // XamlRoot units are effective px; WorkArea is device px.
                var scale = Content?.XamlRoot?.RasterizationScale
                    ?? Helpers.DpiHelper.GetWindowDpiScale(this);
                // Both work-area dimensions are converted to effective pixels, so they can be
                // compared with the Epx constants and the responsive settings. The width also has
                // the frame removed.
                var workAreaWidth = ClientWidthEpx(appWindow, workArea.Width, scale);
                var workAreaHeight = workArea.Height / scale;

                var settings = DetailedResponsiveHelper.GetDetailedSettings(workAreaHeight, workAreaWidth);
                var windowWidth = Math.Min(settings.WindowWidth, workAreaWidth);
                var baseWidth = Math.Min(900, workAreaHeight);
                // The upper bound is never below MinWidthEpx, so Clamp cannot get min > max, even
                // on a work area narrower than the minimum.
                windowWidth = Math.Clamp(windowWidth, MinWidthEpx,
                    Math.Max(MinWidthEpx, Math.Min(MaxWidthEpx, workAreaWidth)));
                // Windows at least 720 epx wide get MinHeightWideEpx as their minimum height, and
                // narrower ones get 720. The same band rule is used when restoring and toggling.
                var height = windowWidth >= 720d ? MinHeightWideEpx : 720d;
                var maxWindowHeight = Math.Min(MaxHeightEpx, workAreaHeight);
                // The target height is min(900, work-area height), clamped between the band
                // minimum and the cap. The lower bound is capped too, so a short screen yields the
                // cap instead of an exception.
                var windowHeight = Math.Clamp(baseWidth, Math.Min(height, maxWindowHeight),
                    maxWindowHeight);

                // The result is converted back to device pixels and capped to the work-area width
                // before the resize.
                var outerWidth = Math.Min(OuterWidthPx(appWindow, windowWidth, scale), workArea.Width);
                var outerHeight = (int)Math.Round(windowHeight * scale);
                appWindow.Resize(new global::Windows.Graphics.SizeInt32(outerWidth, outerHeight));
            }
            catch (Exception)
            {
                // Silently fail if window sizing is not supported
            }
        }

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

                // Get the display area containing this window
                var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                    appWindow.Id,
                    Microsoft.UI.Windowing.DisplayAreaFallback.Primary);

                if (displayArea == null)
                {
                    return;
                }

                var workArea = displayArea.WorkArea;
                // SizeInt32 is outer/device px.
                var scale = Content?.XamlRoot?.RasterizationScale
                    ?? Helpers.DpiHelper.GetWindowDpiScale(this);
                var minOuterWidth = OuterWidthPx(appWindow, MinWidthEpx, scale);
                var maxOuterWidth = OuterWidthPx(appWindow, MaxWidthEpx, scale);
                var savedInEpx = bounds.Width;
                // A saved width equal to the bare maximum client width in device pixels is treated
                // as the maximum outer width, so the frame is added to it.
                if (savedInEpx == (int)Math.Round(MaxWidthEpx * scale))
                    savedInEpx = maxOuterWidth;
                // The height band is chosen from the saved width converted to client epx, using
                // the same 720-epx split as SetWindowSize.
                var wide = ClientWidthEpx(appWindow, savedInEpx, scale) >= 720d;
                var minEffectiveHeight = (int)Math.Round((wide ? MinHeightWideEpx : 720d) * scale);
                var maxEffectiveHeight = (int)Math.Round(
                    Math.Min(MaxHeightEpx, workArea.Height / scale) * scale);

                // Clamp to the current work area.
                var width = Math.Clamp(
                    savedInEpx,
                    Math.Min(minOuterWidth, workArea.Width),
                    Math.Min(maxOuterWidth, workArea.Width));
                var maxHeight = Math.Min(maxEffectiveHeight, workArea.Height);
                var height = Math.Clamp(bounds.Height, Math.Min(minEffectiveHeight, maxHeight),
                    maxHeight);

                // Ensure window is within screen bounds
                var x = Math.Clamp(bounds.X, workArea.X, workArea.X + workArea.Width - width);
                var y = Math.Clamp(bounds.Y, workArea.Y, workArea.Y + workArea.Height - height);

                // Move and resize window atomically to avoid jitter
                appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, width, height));
            }
            catch (Exception)
            {
                // Silently fail if window positioning fails
            }
        }

        private void PlaceWebsiteLink(bool top)
        {
            if (WebsiteLink == null)
            {
                return;
            }
            // The top placement puts the link in column 2, aligned right, with a small top margin.
            // The bottom placement puts it in column 1, aligned left, with a left and bottom
            // margin.
            WebsiteLink.VerticalAlignment = top ? Microsoft.UI.Xaml.VerticalAlignment.Top : Microsoft.UI.Xaml.VerticalAlignment.Bottom;
            WebsiteLink.Margin = top
                ? new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0)
                : new Microsoft.UI.Xaml.Thickness(12, 0, 0, 4);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(WebsiteLink, top ? 2 : 1);
            WebsiteLink.HorizontalAlignment = top
                ? Microsoft.UI.Xaml.HorizontalAlignment.Right
                : Microsoft.UI.Xaml.HorizontalAlignment.Left;
        }

        private void SaveWindowBounds()
        {
            try
            {
                var appWindow = GetAppWindow();
                if (appWindow == null)
                {
                    return;
                }

                // Maximized/minimized windows would persist a size that is not the restored frame.
                // Only remember the actual restored frame.
                if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter
                    && presenter.State != Microsoft.UI.Windowing.OverlappedPresenterState.Restored)
                {
                    return;
                }

                // Position and Size are outer device pixels, the same units that
                // RestoreWindowBounds reads back through MoveAndResize.
                var position = appWindow.Position;
                var size = appWindow.Size;

                _settingsService.Settings.WindowBounds = new WindowBounds
                {
                    X = position.X,
                    Y = position.Y,
                    Width = size.Width,
                    Height = size.Height
                };

                _settingsService.SaveAsync();
            }
            catch (Exception)
            {
            }
        }

        private void ToggleWindowWidth()
        {
            try
            {
                var appWindow = GetAppWindow();
                if (appWindow == null)
                {
                    return;
                }

                var scale = Content?.XamlRoot?.RasterizationScale
                    ?? Helpers.DpiHelper.GetWindowDpiScale(this);
                var currentSize = appWindow.Size;
                // Switches between the two width bands. A window that is currently wide (at least
                // 720 client epx) goes to MinWidthEpx, and a narrow one goes to MaxWidthEpx.
                var wide = ClientWidthEpx(appWindow, currentSize.Width, scale) >= 720d;
                var targetClientWidthEpx = wide ? MinWidthEpx : MaxWidthEpx;

                // Snap by height band as well: the narrow band gets at least 720 effective px,
                // the wide band goes back to the wide minimum height.
                var workArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                    appWindow.Id,
                    Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
                if (workArea == null)
                {
                    return;
                }

                var displayWorkArea = workArea.WorkArea;
                var targetWidth = Math.Min(OuterWidthPx(appWindow, targetClientWidthEpx, scale),
                    displayWorkArea.Width);
                var targetHeight = (int)Math.Round(
                    (wide ? 720d : MinHeightWideEpx) * scale);

                var position = appWindow.Position;
                // Going narrow gives a height of 720 epx, and going wide gives MinHeightWideEpx,
                // converted to device pixels and then capped to the work-area height.
                var targetHeightResolved = wide
                    ? Math.Max(targetHeight, (int)Math.Round(720d * scale))
                    : (int)Math.Round(MinHeightWideEpx * scale);
                targetHeightResolved = Math.Min(targetHeightResolved, displayWorkArea.Height);
                var widthDelta = targetWidth - currentSize.Width;
                // Shifts X by half the width change, so the window keeps its center. For example,
                // shrinking from 1000 to 700 px moves X right by 150. The clamp then keeps it on
                // the work area.
                var targetX = position.X - (widthDelta / 2);
                targetX = Math.Clamp(targetX, displayWorkArea.X,
                    displayWorkArea.X + displayWorkArea.Width - targetWidth);
                var targetY = Math.Clamp(position.Y, displayWorkArea.Y,
                    displayWorkArea.Y + displayWorkArea.Height - targetHeightResolved);

                if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter overlappedPresenter)
                {
                    // The presenter minimum height is updated to the new band, so the user cannot
                    // drag the window below that band's minimum.
                    var targetMinHeight = wide ? 720d : MinHeightWideEpx;
                    overlappedPresenter.PreferredMinimumHeight =
                        (int)Math.Round(targetMinHeight * scale);
                }

                appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
                    targetX, targetY, targetWidth, targetHeightResolved));
                // Saved straight away, so the toggled size is the one restored on the next start.
                SaveWindowBounds();
            }
            catch (Exception)
            {
                // Silently fail if window resize is not possible on current platform/version.
            }
        }

        private void SetWindowIcon()
        {
            try
            {
                var appWindow = GetAppWindow();
                if (appWindow == null)
                {
                    return;
                }

                // The icon is looked up under Assets in AppContext.BaseDirectory first, then under
                // AppDomain.CurrentDomain.BaseDirectory. If neither has the file, the window keeps
                // its current icon.
                var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "logo.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    appWindow.SetIcon(iconPath);
                }
                else
                {
                    // Try app directory path for packaged apps
                    iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.ico");
                    if (System.IO.File.Exists(iconPath))
                    {
                        appWindow.SetIcon(iconPath);
                    }
                }
            }
            catch (Exception)
            {
                // Fail silently if icon cannot be set
            }
        }
    }
}
