/*
 * Builds modal dialogs for the main window: a mandatory update notice, a licence-loss prompt, a
 * capture preview and the licence activation dialog. Each dialog attaches to Content.XamlRoot and
 * takes its texts from resource keys through GetString and FormatString. The update and
 * licence-loss dialogs cancel their own Closing for every result but one, so only one button can
 * dismiss them. The preview hides the window, grabs the selected screen area, runs OCR
 * preprocessing and shows the raw and processed images one above the other. Activation applies any
 * returned snapshot and, when required, asks again until a licence is held.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;
using pridevio.Windows;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

#nullable enable

namespace pridevio;

public sealed partial class MainWindow
{
    private async Task ShowMandatoryUpdateDialogAsync(UpdateInfo updateInfo, string? lastError)
    {
        // The title carries the offered version, and the body falls back to a default message when
        // the release notes are empty or whitespace.
        string updateString = FormatString("MainWindow_UpdateMandatoryTitle", updateInfo.Version);
        string message = (!string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes)
            ? updateInfo.ReleaseNotes!
            : GetString("MainWindow_UpdateDefaultMessage"));

        var panel = new StackPanel { Spacing = 12 };

        // The error bar appears only after a failed attempt, and its link gives the user a manual
        // way to get the update.
        if (!string.IsNullOrWhiteSpace(lastError))
        {
            var retryButton = new HyperlinkButton()
            {
                Content = GetString("MainWindow_UpdateManualDownloadLink")
            };
            retryButton.Click += (_, _) => OpenExternalUrl("https://product.example/skachat");

            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                Title = GetString("MainWindow_UpdateFailedTitle"),
                Message = lastError,
                IsOpen = true,
                IsClosable = false,
                ActionButton = retryButton
            });
        }

        // The notes sit in a scroll viewer capped at 400 pixels, so long release notes cannot push
        // the button off screen.
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 400,
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14
            }
        });

        var dialog = new ContentDialog
        {
            Title = updateString,
            Content = panel,
            PrimaryButtonText = GetString("MainWindow_UpdatePrimaryButton"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Every result except Primary is cancelled, including Escape and any other close, so the
        // dialog can only end through the primary button.
        dialog.Closing += delegate (ContentDialog s, ContentDialogClosingEventArgs e)
        {
            if (e.Result != ContentDialogResult.Primary)
            {
                e.Cancel = true;
            }
        };

        await dialog.ShowAsync();
    }

    private async Task<bool> ShowLicenseLostDialogAsync(LicenseStateKind kind, DateTime? expiresAt, string? message)
    {
        try
        {
            // Expired gets its own title and body; every other kind is treated as revoked.
            bool flag = kind == LicenseStateKind.Expired;
            string title = (flag ? GetString("MainWindow_LicenseLostExpiredTitle") : GetString("MainWindow_LicenseLostRevokedTitle"));
            string text;
            if (flag)
            {
                // A known expiry date is shown in the current culture's short date form; without
                // one, a generic expired body is used.
                text = (expiresAt.HasValue
                    ? FormatString("MainWindow_LicenseLostExpiredBody_Format", expiresAt.Value.ToString("d"))
                    : GetString("MainWindow_LicenseLostExpiredBody"));
            }
            else
            {
                text = GetString("MainWindow_LicenseLostRevokedBody");
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // The server message, if any, is placed before the standard revoked text,
                    // separated by a blank line.
                    text = message + Environment.NewLine + Environment.NewLine + text;
                }
            }
            ContentDialog cd = new ContentDialog
            {
                Title = title,
                Content = new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = GetString("MainWindow_LicenseLostRenewButton"),
                SecondaryButtonText = GetString("MainWindow_LicenseLostEnterKeyButton"),
                CloseButtonText = GetString("MainWindow_LicenseLostSupportButton"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };
            // The close button only opens the purchase page; the Closing handler below keeps the
            // dialog open afterwards.
            cd.CloseButtonClick += delegate (ContentDialog s, ContentDialogButtonClickEventArgs _)
            {
                LogDialog("license-lost", "user-action", "close");
                TryOpenPurchasePage();
            };
            // For an expired licence the primary button opens the purchase page; otherwise it
            // drops the licence state and queues the activation dialog at low priority on the
            // dispatcher.
            cd.PrimaryButtonClick += delegate(ContentDialog sender, ContentDialogButtonClickEventArgs _)
            {
                LogDialog("license-lost", "user-action", (kind == LicenseStateKind.Expired) ? "renew" : "enter-key");
                if (kind == LicenseStateKind.Expired)
                {
                    TryOpenPurchasePage();
                }
                else
                {
                    IsLicensed = false;
                    ClearLicenseSession();
                    LogDialog("license-lost", "activation", "scheduled");
                    DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, ShowLicenseActivationAfterLicenseLostAsync);
                }
            };
            // Only Secondary is allowed to close the dialog, so Primary and Close run their click
            // handlers and leave it open.
            cd.Closing += delegate (ContentDialog _, ContentDialogClosingEventArgs args)
            {
                if (args.Result != ContentDialogResult.Secondary)
                {
                    args.Cancel = true;
                }
            };
            // True means the user chose to enter a key; any exception while building or showing
            // the dialog yields false.
            return await cd.ShowAsync() == ContentDialogResult.Secondary;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async void PreviewCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        // The licence and capture area are checked first, so no window hiding or capture happens
        // when either is missing.
        if (!EnsureLicensedOrShowMessage(null))
        {
            return;
        }
        if (!_captureService.HasValidCaptureArea())
        {
            await DialogHelper.ShowWarningAsync(GetString("MainWindow_CaptureAreaNotSelectedTitle"), GetString("MainWindow_CaptureAreaNotSelectedMessage"), Content.XamlRoot);
            return;
        }

        // Disabled for the whole operation so a second click cannot start an overlapping capture.
        PreviewCaptureButton.IsEnabled = false;
        try
        {
            try
            {
                Rectangle captureArea = _captureService.Settings.CaptureArea;
                Bitmap? bitmap;
                // The window is hidden before capture so it does not cover the area being grabbed.
                Hide();
                try
                {
                    // The short wait gives the window time to disappear before the screen is read.
                    await Task.Delay(200);
                    bitmap = ScreenCapture.CaptureBitmap(captureArea);
                }
                finally
                {
                    // Shown and activated in finally, so the window returns even when the capture
                    // throws.
                    Show();
                    Activate();
                }

                // A null bitmap is allowed in the using statement, and the null case is reported
                // just below.
                using (bitmap)
                {
                    if (bitmap == null)
                    {
                        await DialogHelper.ShowWarningAsync(GetString("MainWindow_PreviewCaptureErrorTitle"), GetString("MainWindow_PreviewCaptureErrorMessage"), Content.XamlRoot);
                        return;
                    }

                    // The processed bitmap is disposed separately from the raw one when the dialog
                    // finishes.
                    using (Bitmap? processed = ImagePreprocessor.PreprocessForOcr(bitmap, 3, 30))
                    {
                        if (processed == null)
                        {
                            await DialogHelper.ShowWarningAsync(GetString("MainWindow_PreviewCaptureErrorTitle"), GetString("MainWindow_PreviewProcessingErrorMessage"), Content.XamlRoot);
                            return;
                        }

                        BitmapImage rawImage = await ConvertToBitmapImageAsync(bitmap);
                        BitmapImage processedImage = await ConvertToBitmapImageAsync(processed);
                        // Either image failing to convert aborts the preview with a conversion
                        // warning.
                        if (rawImage == null || processedImage == null)
                        {
                            await DialogHelper.ShowWarningAsync(GetString("MainWindow_PreviewCaptureErrorTitle"), GetString("MainWindow_PreviewConvertErrorMessage"), Content.XamlRoot);
                            return;
                        }

                        ContentDialog dialog = new ContentDialog
                        {
                            Title = GetString("MainWindow_PreviewDialogTitle"),
                            CloseButtonText = GetString("Common_Close"),
                            XamlRoot = Content.XamlRoot
                        };
                        // Raw and processed images are stacked with captions, each limited to 600
                        // by 220 pixels and scaled uniformly.
                        dialog.Content = new StackPanel
                        {
                            Spacing = 8.0,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = GetString("MainWindow_PreviewRawCaption"),
                                    Opacity = 0.7
                                },
                                new Microsoft.UI.Xaml.Controls.Image
                                {
                                    Source = rawImage,
                                    Stretch = Stretch.Uniform,
                                    MaxWidth = 600.0,
                                    MaxHeight = 220.0
                                },
                                new TextBlock
                                {
                                    Text = GetString("MainWindow_PreviewProcessedCaption"),
                                    Opacity = 0.7
                                },
                                new Microsoft.UI.Xaml.Controls.Image
                                {
                                    Source = processedImage,
                                    Stretch = Stretch.Uniform,
                                    MaxWidth = 600.0,
                                    MaxHeight = 220.0
                                }
                            }
                        };
                        await dialog.ShowAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the capture or dialog steps ends in a warning that carries
                // its message.
                await DialogHelper.ShowWarningAsync(GetString("MainWindow_PreviewCaptureErrorTitle"), ex.Message, Content.XamlRoot);
            }
        }
        finally
        {
            // The button is re-enabled only if a valid capture area still exists.
            PreviewCaptureButton.IsEnabled = _captureService.HasValidCaptureArea();
        }
    }

    private async Task ShowLicenseActivationDialogCoreAsync(bool isRequired)
    {
        try
        {
            // The preferred language from settings wins; without one, the current UI culture name
            // is used.
            string requestedLang = _settingsService.Settings.PreferredLanguage ?? CultureInfo.CurrentUICulture.Name;
            // Set before the dialog is created, so its texts load in the requested language.
            SetResourceLanguage(requestedLang);
            LicenseActivationDialog licenseActivationDialog = new LicenseActivationDialog(requestedLang, isRequired)
            {
                XamlRoot = Content.XamlRoot
            };
            LogDialog("license-activation", "shown", isRequired ? "required" : "optional");
            ContentDialogResult result = await licenseActivationDialog.ShowAsync();
            string text = "license-activation";
            // The log records "result" with the licence state kind when the dialog produced a
            // snapshot, otherwise "closed" with the raw dialog result.
            string text2 = ((licenseActivationDialog.Result != null) ? "result" : "closed");
            string v;
            if (licenseActivationDialog.Result == null)
            {
                v = result.ToString();
            }
            else
            {
                LicenseStateKind kind = licenseActivationDialog.Result.State.Kind;
                v = kind.ToString();
            }
            LogDialog(text, text2, v);
            if (licenseActivationDialog.Result != null)
            {
                // Applied only when the dialog produced a result; a plain close leaves the licence
                // state as it was.
                ApplyLicenseSnapshot(licenseActivationDialog.Result);
            }
            // A required activation that did not license the window waits half a second and opens
            // the required dialog again.
            if (isRequired && !_isLicensed)
            {
                await Task.Delay(500);
                await ShowLicenseActivationDialogAsync(true);
            }
        }
        catch (Exception exception)
        {
            DiagLog.Error("UI.license-activation", exception);
            // The error message and stack trace are shown to the user as well as logged.
            ShowErrorMessage("License activation error", exception.Message + "\n" + exception.StackTrace);
        }
    }

    /// <summary>
    /// Keyboard form of the Win32 INPUT record: a type code followed by the keyboard data.
    /// </summary>
    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
    }

    /// <summary>
    /// The two private padding fields lengthen the keyboard data so the record's size matches the
    /// larger members of the native input union.
    /// </summary>
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
        private uint padding1;
        private uint padding2;
    }
}
