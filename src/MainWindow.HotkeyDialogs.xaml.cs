/*
 * Lets the user reassign the start/stop and reprint shortcuts, either together in one dialog or
 * one at a time. Each accepted change is noted, stored in the shared settings, re-registered after
 * a short pause, shown and saved. Converts a GDI+ bitmap into a WinUI image by encoding it as PNG
 * in memory. Keeps the app behind a loop of licence dialogs and verifications until a licence is
 * confirmed, then resumes normal work.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.Usage;
using SysEnv = System.Environment;
namespace pridevio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Edits both shortcuts in one dialog, which starts with the current values. Nothing
        /// changes unless the user confirms with the primary button.
        /// </summary>
        private async void AskForHotKeys()
        {
            // Without a licence the method ends here, and no dialog or setting is touched.
            if (!EnsureLicensedOrShowMessage()) return;

            AppSettings settings = _settingsService.Settings;
            // Creates default hotkey settings when none were loaded, so the reads below cannot hit
            // null.
            settings.HotKeySettings ??= new HotKeySettings();

            Windows.HotKeysConfigDialog dialog = new(_settingsService.Settings.HotKeySettings.StartStopCapture, _settingsService.Settings.HotKeySettings.ReprintLastNumber)
            {
                XamlRoot = Content.XamlRoot
            };

            ContentDialogResult result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Each change is noted against the old value, so these calls must run before the
                // assignments below overwrite it.
                NoteHotKeyChange(UsageRegistry.HotkeyStartStop, _settingsService.Settings.HotKeySettings.StartStopCapture, dialog.StartStopResult);
                NoteHotKeyChange(UsageRegistry.HotkeyReprint, _settingsService.Settings.HotKeySettings.ReprintLastNumber, dialog.ReprintResult);
                _settingsService.Settings.HotKeySettings.StartStopCapture = dialog.StartStopResult;
                _settingsService.Settings.HotKeySettings.ReprintLastNumber = dialog.ReprintResult;

                await Task.Delay(50);
                // Registration reads the values stored just above, so it has to follow the
                // assignments. The displayed texts are refreshed afterwards, and saving comes
                // last.
                RegisterHotKeysFromSettings();
                _hotKeyReplacements = null;
                UpdateHotKeyTexts();
                SaveSettings();
            }
        }

        private async void AskForHotKey()
        {
            if (!EnsureLicensedOrShowMessage()) return;

            // The reprint key is the value being edited, and the start/stop key is passed to the
            // dialog as a further argument.
            Windows.HotKeyConfigDialog dialog = new(GetString("HotkeyDialog_Title_Reprint"), _settingsService.Settings.HotKeySettings.ReprintLastNumber, _settingsService.Settings.HotKeySettings.StartStopCapture)
            {
                XamlRoot = Content.XamlRoot
            };

            ContentDialogResult result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Notes the change before the old reprint key is replaced.
                NoteHotKeyChange(UsageRegistry.HotkeyReprint, _settingsService.Settings.HotKeySettings.ReprintLastNumber, dialog.Result);
                _settingsService.Settings.HotKeySettings.ReprintLastNumber = dialog.Result;

                // Give the user a moment to release their modifiers to avoid registration conflicts
                await Task.Delay(50);

                RegisterHotKeysFromSettings();
                _hotKeyReplacements = null;
                UpdateHotKeyTexts();
                SaveSettings();
            }
        }

        private async void AskForStartStopHotKey()
        {
            if (!EnsureLicensedOrShowMessage()) return;

            // Mirrors the reprint handler with the roles swapped: start/stop is edited, and
            // reprint is passed along.
            Windows.HotKeyConfigDialog dialog = new(GetString("HotkeyDialog_Title_StartStop"), _settingsService.Settings.HotKeySettings.StartStopCapture, _settingsService.Settings.HotKeySettings.ReprintLastNumber)
            {
                XamlRoot = Content.XamlRoot
            };

            ContentDialogResult result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                NoteHotKeyChange(UsageRegistry.HotkeyStartStop, _settingsService.Settings.HotKeySettings.StartStopCapture, dialog.Result);
                _settingsService.Settings.HotKeySettings.StartStopCapture = dialog.Result;

                // Give the user a moment to release their modifiers to avoid registration conflicts
                await Task.Delay(50);

                RegisterHotKeysFromSettings();
                _hotKeyReplacements = null;
                UpdateHotKeyTexts();
                SaveSettings();
            }
        }

        /// <summary>
        /// Encodes the bitmap as PNG into memory and loads it into a BitmapImage. Any failure
        /// during encoding or loading returns null instead of throwing.
        /// </summary>
        private static async Task<BitmapImage?> BitmapToBitmapImageAsync(Bitmap bitmap)
        {
            try
            {
                using MemoryStream stream = new MemoryStream();

                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinds the stream after writing; otherwise the image would be read from the end
                // and get no data.
                stream.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                await bitmapImage.SetSourceAsync(stream.AsRandomAccessStream());
                return bitmapImage;
            }
            catch
            {
                return null;
            }
        }

        private async Task RunLicenseGateAsync()
        {
            // Prevents a second concurrent gate and skips the gate when a licence is already held.
            if (_licenseGateActive || _isLicensed) return;
            // A required update takes priority over licensing, here and on every pass of the loop.
            if (_updateService?.IsUpdateRequired ?? false) return;

            _licenseGateActive = true;
            EvaluateRatePrompt(false);
            bool closedByLicense = false;

            try
            {
                while (!_isLicensed)
                {
                    if (_updateService?.IsUpdateRequired ?? false) break;

                    FocusContentBeforeLicenseDialog(false);
                    // With no snapshot, kind takes the enum's default value.
                    LicenseStateKind kind = _currentLicenseSnapshot?.State.Kind ?? default;
                    LicenseLossDialogExit exit = LicenseLossDialogExit.Close;

                    // Expired trials and licences get the conversion dialog. Every other state
                    // goes straight to the activation dialog.
                    if (kind is LicenseStateKind.Expired)
                    {
                        LogDialog("license-conversion", "shown", kind.ToString());
                        exit = await ShowLicenseLostDialogAsync(
                            kind,
                            _currentLicenseSnapshot?.State.ExpiresAt ?? _currentLicenseSnapshot?.License?.ExpiresAt,
                            _currentLicenseSnapshot?.State.Message);

                        string outcome = exit switch
                        {
                            LicenseLossDialogExit.EnterKey => "enter-key",
                            LicenseLossDialogExit.Close => "auto-closed",
                            LicenseLossDialogExit.NotShown => "not-shown",
                            _ => "closed"
                        };
                        LogDialog("license-conversion", outcome, kind.ToString());
                        // Remembered across passes and handed to ResumeAfterLicenseRestored when
                        // the gate ends.
                        closedByLicense = exit == LicenseLossDialogExit.Close;

                        // Choosing to enter a key opens the activation dialog. If that dialog
                        // reports false, the pass counts as not shown.
                        if (exit == LicenseLossDialogExit.EnterKey && !_isLicensed && !await ShowLicenseActivationDialogAsync(false, true))
                            exit = LicenseLossDialogExit.NotShown;
                    }
                    else if (!await ShowLicenseActivationDialogAsync(false, true))
                    {
                        exit = LicenseLossDialogExit.NotShown;
                    }

                    if (_isLicensed) break;

                    // When no dialog could be shown, the loop waits, longer if there is no
                    // XamlRoot yet. It verifies only if _lossWait allows a gate check at this
                    // tick; otherwise it starts the next pass without verifying.
                    if (exit == LicenseLossDialogExit.NotShown)
                    {
                        await Task.Delay(Content?.XamlRoot == null
                            ? Constants.License.GateNoXamlRootRetryDelay
                            : Constants.License.GateNotShownRetryDelay);

                        if (!_lossWait.TryBeginGateVerify(SysEnv.TickCount64)) continue;
                    }

                    try
                    {
                        // Verification errors are swallowed, so a failed check only leads to
                        // another pass.
                        LicenseSnapshot snapshot = await _licenseService.VerifyAsync("license-gate", default(CancellationToken));
                        ApplyLicenseSnapshot(snapshot);
                    }
                    catch (Exception)
                    {
                    }

                    // Jumps back to the loop condition, which ends the loop once a licence is
                    // held.
                    if (_isLicensed) continue;

                    // Paces the passes so that dialogs and verifications do not repeat without
                    // pause.
                    await Task.Delay(300);
                }
            }
            finally
            {
                // Clears the flag even when a dialog or delay throws, so a later call can start
                // the gate again.
                _licenseGateActive = false;
            }

            // Resumes only when a licence is held, not when an update requirement ended the loop.
            // It reports whether the dialog closed because of the licence or the licence was
            // confirmed online.
            if (_isLicensed)
                ResumeAfterLicenseRestored(closedByLicense || LicenseLossWait.IsConfirmedOnline(_licenseService.Snapshot));
        }
    }
}
