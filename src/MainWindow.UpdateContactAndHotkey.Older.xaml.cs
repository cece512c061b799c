/*
 * Drives the window's blocking flows: a forced-update prompt, a license gate loop, a support
 * contact dialog, start/stop hotkey editing and a bitmap-to-image conversion. The update flow and
 * the license gate share `_updateService.IsUpdateRequired`, and a required update takes
 * precedence. When it is set, the gate either refuses to start or leaves its loop. The gate keeps
 * re-showing dialogs and re-verifying until `_isLicensed` becomes true, and `_licenseGateActive`
 * stops a second gate from starting while one is running. The hotkey editor writes the new binding
 * into settings, re-registers the hotkeys, refreshes their texts and saves.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services.Usage;
using pridevio.Windows;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Handles a version below the allowed minimum. Active profiles are stopped and the start/stop
    /// button is disabled before any dialog appears, so nothing keeps running while the user is
    /// blocked.
    /// </summary>
    private async Task ShowBlockingUpdateDialogAsync(UpdateInfo? info)
    {
        try
        {
            LogDialog("below-min-version", "entered", info?.Version);
            RunWithTrigger("below-min-version", StopAllActiveProfiles);
            if (StartStopButton != null) StartStopButton.IsEnabled = false;
            // If an update is already marked required, or an update dialog is already showing, the
            // method switches to update-required mode instead of stacking another dialog. It
            // prefers the service's latest update info and falls back to `info`.
            if (_updateService?.IsUpdateRequired == true || _updateDialogShowing)
            {
                EnterUpdateRequiredMode(_updateService?.GetLatestUpdateInfo() ?? info);
                return;
            }
            // With known update info, the regular update dialog handles the prompt. The generic
            // below-minimum dialog below is used only when `info` is null.
            if (info != null)
            {
                await ShowUpdateDialogIfAvailableAsync(info);
                return;
            }
            ContentDialog dialog = new ContentDialog
            {
                Title = GetString("MainWindow_BelowMinTitle"),
                Content = new TextBlock { Text = GetString("MainWindow_BelowMinBody"), TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = GetString("MainWindow_BelowMinCheckButton"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };
            // Every close that is not the primary button is cancelled, for example Escape. The
            // only way out is the check button, so the dialog's result can only be Primary.
            dialog.Closing += (s, e) =>
            {
                if (e.Result != ContentDialogResult.Primary)
                    e.Cancel = true;
            };
            ContentDialogResult result = await dialog.ShowAsync();
            // The log records "check-clicked" for the primary button and otherwise the enum's
            // name.
            LogDialog("below-min-version", result == ContentDialogResult.Primary ? "check-clicked" : result.ToString(), null);
            if (result == ContentDialogResult.Primary)
            {
                // The check runs silently with reason "below-min". Any error it leaves in
                // `LastCheckError` is then shown to the user.
                await _updateService.CheckForUpdateAsync(silent: true, reason: "below-min");
                string? err = _updateService?.LastCheckError;
                if (err != null) ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), err);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Evaluates the license gate and, when required, asynchronously runs the conversion
    /// dialog followed by the blocking activation dialog.
    /// Must be called from the UI thread.
    /// </summary>
    private async Task EnsureLicensedAsync()
    {
        // Re-entry guard: a second call returns at once while a gate is open or once the app is
        // licensed.
        if (_licenseGateActive || _isLicensed)
            return;
        // A pending required update suppresses the license gate, so the update flow is not hidden
        // behind activation dialogs.
        if (_updateService?.IsUpdateRequired == true)
            return;
        // The flag is set before the first await, so calls made while dialogs are open fall out at
        // the guard above.
        _licenseGateActive = true;
        try
        {
            while (!_isLicensed)
            {
                if (_updateService?.IsUpdateRequired == true)
                    break;
                // Without a snapshot the state counts as NotActivated, which leads to the plain
                // activation dialog.
                LicenseStateKind kind = _currentLicenseSnapshot?.State.Kind ?? LicenseStateKind.NotActivated;

                // Expired and revoked keys first get the conversion dialog. The activation dialog
                // opens only when the user chooses to enter a key there.
                if (kind is LicenseStateKind.KeyExpiredNeedsRenewal or LicenseStateKind.KeyRevokedReactivateOrRestore)
                {
                    LogDialog("license-conversion", "shown", kind.ToString());
                    bool enter = await ShowBlockingConversionDialogAsync(kind, _currentLicenseSnapshot?.State.Message, _currentLicenseSnapshot?.State.ExpiresAt ?? _currentLicenseSnapshot?.License?.ExpiresAt);
                    LogDialog("license-conversion", enter ? "enter-key" : "closed", kind.ToString());
                    if (enter)
                        await ShowLicenseActivationDialogAsync(autoShowActivationOptions: false);
                }
                else
                {
                    await ShowLicenseActivationDialogAsync(autoShowActivationOptions: false);
                }

                if (_isLicensed)
                    break;
                // After the dialogs the license is verified again with reason "license-gate". The
                // snapshot is applied before `_isLicensed` is checked again, and a failed
                // verification just leads to another pass.
                try
                {
                    LicenseSnapshot snapshot = await _licenseService.VerifyAsync("license-gate", default);
                    ApplyLicenseSnapshot(snapshot);
                }
                catch (Exception)
                {
                }
                if (_isLicensed)
                    break;
                // A 300 ms pause comes before the dialogs are shown again on the next pass.
                await Task.Delay(300);
            }
        }
        finally
        {
            // Reset in finally, so a later call can open the gate again even if a dialog or
            // verification throws.
            _licenseGateActive = false;
        }
    }

    /// <summary>
    /// Displays the support contact dialog.
    /// </summary>
    private async void ShowContactDialog()
    {
        StackPanel panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = GetString("MainWindow_ContactUnavailableMessage"), TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        panel.Children.Add(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new FontIcon
                        {
                            FontFamily = new FontFamily("Segoe MDL2 Assets"),
                            Glyph = "\uE715",
                            FontSize = 16,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = GetString("MainWindow_ContactEmailLabel"),
                            FontSize = 14,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "support@contact.example",
                            FontSize = 14,
                            IsTextSelectionEnabled = true,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new FontIcon
                        {
                            FontFamily = new FontFamily("Segoe MDL2 Assets"),
                            Glyph = "\uE8BD",
                            FontSize = 16,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = GetString("MainWindow_ContactTelegramLabel"),
                            FontSize = 14,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "@support_contact",
                            FontSize = 14,
                            IsTextSelectionEnabled = true,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            }
        });

        ContentDialog dialog = new ContentDialog
        {
            Title = GetString("MainWindow_ContactTitle"),
            Content = panel,
            CloseButtonText = GetString("MainWindow_ContactCloseButton"),
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Editing requires a valid license; otherwise the method returns without opening the editor.
    /// </summary>
    private async void EditStartStopHotKeyAsync()
    {
        if (!EnsureLicensedOrShowMessage(null))
            return;

        // The dialog receives both the current start/stop binding and the reprint binding along
        // with its title.
        HotKeyConfigDialog dialog = new HotKeyConfigDialog(GetString("HotkeyDialog_Title_StartStop"), _settingsService.Settings.HotKeySettings.StartStopCapture, _settingsService.Settings.HotKeySettings.ReprintLastNumber)
        {
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The change is recorded while the setting still holds the old binding. Assigning
            // first would pass the new value as both old and new.
            NoteHotKeyChange(UsageRegistry.HotkeyStartStop, _settingsService.Settings.HotKeySettings.StartStopCapture, dialog.Result);
            _settingsService.Settings.HotKeySettings.StartStopCapture = dialog.Result;
            // A 50 ms pause separates storing the new binding from re-registering all hotkeys from
            // settings.
            await Task.Delay(50);
            RegisterHotKeysFromSettings();
            _hotKeyReplacements = null;

            UpdateHotKeyTexts();
            // Settings are saved only after registration and the on-screen texts reflect the new
            // binding.
            SaveSettings();
        }
    }

    /// <summary>
    /// Converts a GDI bitmap to a WinUI BitmapImage for the owner-drawn number buttons.
    /// </summary>
    private static async Task<BitmapImage?> BitmapToUIAsync(System.Drawing.Bitmap bitmap)
    {
        using MemoryStream ms = new MemoryStream();
        try
        {
            // The bitmap is encoded as PNG into memory so the WinUI image can decode it from a
            // stream.
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // Rewinding is required: after `Save` the position is at the end, and reading from
            // there would give no image data.
            ms.Position = 0;
            var image = new BitmapImage();
            await image.SetSourceAsync(ms.AsRandomAccessStream());
            return image;
        }
        catch
        {
            // Any encoding or decoding failure returns null, so callers must handle a missing
            // image.
            return null;
        }
    }
}
