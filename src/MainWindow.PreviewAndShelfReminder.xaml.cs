/*
 * Previews the capture area, edits the shelf-reminder options and shows the licence-loss dialog
 * from the main window. For the preview, the handler checks the licence and the capture area,
 * grabs the area while the window is hidden, runs the bitmap through OCR preprocessing, and shows
 * the raw and processed images in one dialog. The options handler reports each flag change before
 * it copies the dialog's values into the shared settings and saves them. The licence-loss dialog
 * wires its handlers around ShowAsync. It turns the result and _lossDialogClosingByLicense into an
 * exit value, then always detaches its handlers and resets that flag.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Path = System.IO.Path;
using Microsoft.Windows.ApplicationModel.Resources;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;
using pridevio.Windows;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Forms;
using System;
using Bitmap = System.Drawing.Bitmap;
using IOPath = System.IO.Path;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using MediaStretch = Microsoft.UI.Xaml.Media.Stretch;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;

namespace pridevio
{
    public sealed partial class MainWindow : Window
    {
        private async void PreviewCaptureButton_Click(object? sender, RoutedEventArgs e)
        {
            // A false result ends the handler at once, so no capture, dialog or button change
            // happens without a licence.
            if (!EnsureLicensedOrShowMessage()) return;

            if (!_captureService.HasValidCaptureArea())
            {
                await DialogHelper.ShowWarningAsync(
                    GetString("MainWindow_CaptureAreaNotSelectedTitle"),
                    GetString("MainWindow_CaptureAreaNotSelectedMessage"),
                    Content.XamlRoot);
                return;
            }

            // The button is disabled while the capture is in progress, which blocks a second
            // preview from starting during the awaits; the outer finally always sets it again.
            PreviewCaptureButton.IsEnabled = false;

            try
            {
                // The area is read before the window hides, and that same value is used for the
                // capture.
                var captureArea = _captureService.Settings.CaptureArea;

                // The window is hidden during the capture, and the 200 ms wait gives it time to
                // leave the screen before the bitmap is taken.
                Hide();

                Bitmap? capturedBitmap;
                try
                {
                    await Task.Delay(200);
                    capturedBitmap = ScreenCapture.CaptureBitmap(captureArea);
                }
                finally
                {
                    // Show and Activate sit in a finally, so the window comes back even if the
                    // delay or the capture throws; the outer catch then reports the error.
                    Show();
                    Activate();
                }

                // This using declaration disposes the captured bitmap on every later return; a
                // null bitmap is allowed, since using does nothing for null.
                using var capturedBitmapScope = capturedBitmap;

                if (capturedBitmap == null)
                {
                    await DialogHelper.ShowWarningAsync(
                        GetString("MainWindow_PreviewCaptureErrorTitle"),
                        GetString("MainWindow_PreviewCaptureErrorMessage"),
                        Content.XamlRoot);
                    return;
                }

                // The bitmap is preprocessed at scale 3 with 30 pixels of border, so the processed
                // preview is larger than the raw one; both are limited to 600 by 220 in the
                // dialog.
                using var processedBitmap = ImagePreprocessor.PreprocessForOcr(capturedBitmap, scale: 3, borderPadding: 30);

                if (processedBitmap == null)
                {
                    await DialogHelper.ShowWarningAsync(
                        GetString("MainWindow_PreviewCaptureErrorTitle"),
                        GetString("MainWindow_PreviewProcessingErrorMessage"),
                        Content.XamlRoot);
                    return;
                }

                // Both bitmaps are converted while they are still alive; the using scopes dispose
                // them only when the method exits.
                var rawImage = await ConvertToBitmapImageAsync(capturedBitmap);
                var processedImage = await ConvertToBitmapImageAsync(processedBitmap);

                if (rawImage == null || processedImage == null)
                {
                    await DialogHelper.ShowWarningAsync(
                        GetString("MainWindow_PreviewCaptureErrorTitle"),
                        GetString("MainWindow_PreviewConvertErrorMessage"),
                        Content.XamlRoot);
                    return;
                }

                // The dialog is attached to this window's XamlRoot; a ContentDialog needs this in
                // WinUI 3 to know where to appear.
                var dialog = new ContentDialog
                {
                    Title = GetString("MainWindow_PreviewDialogTitle"),
                    CloseButtonText = GetString("Common_Close"),
                    XamlRoot = Content.XamlRoot
                };

                // Captions are drawn at opacity 0.7, so they read as secondary to the images
                // beneath them.
                var stackPanel = new StackPanel { Spacing = 8 };

                stackPanel.Children.Add(new TextBlock
                {
                    Text = GetString("MainWindow_PreviewRawCaption"),
                    Opacity = 0.7
                });
                stackPanel.Children.Add(new Image
                {
                    Source = rawImage,
                    Stretch = MediaStretch.Uniform,
                    MaxWidth = 600,
                    MaxHeight = 220
                });

                stackPanel.Children.Add(new TextBlock
                {
                    Text = GetString("MainWindow_PreviewProcessedCaption"),
                    Opacity = 0.7
                });
                stackPanel.Children.Add(new Image
                {
                    Source = processedImage,
                    Stretch = MediaStretch.Uniform,
                    MaxWidth = 600,
                    MaxHeight = 220
                });

                dialog.Content = stackPanel;

                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                // Any exception from the capture, the conversion or the dialog is shown as a
                // warning with its message instead of leaving the async void handler.
                await DialogHelper.ShowWarningAsync(
                    GetString("MainWindow_PreviewCaptureErrorTitle"),
                    ex.Message,
                    Content.XamlRoot);
            }
            finally
            {
                // The button is re-enabled only if the capture area is still valid, and this also
                // runs after the early returns above.
                PreviewCaptureButton.IsEnabled = _captureService.HasValidCaptureArea();
            }
        }

        private async void ShelfReminderButton_Click(object? sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage()) return;

            // current is the stored settings object itself, so the assignments below change the
            // settings directly before SaveSettings.
            var current = _settingsService.Settings.ShelfReminder;

            // The version falls back to an empty string when the monitor service or its ShelfTasks
            // is null. The bag-code print callback is passed only when the BagQr constant is on,
            // and is null otherwise.
            var dialog = new HelperWindowDialog(
                current,
                _ozonMonitorService?.ShelfTasks?.ExtensionVersion ?? string.Empty,
                ResetHelperWindowPlace,
                Helpers.Constants.HelperWindow.BagQrEnabled ? PrintBagCodesAsync : null)
            {
                XamlRoot = Content.XamlRoot
            };

            var result = await dialog.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                // Each feature is reported with its old and new values before current is
                // overwritten; reversing the order would pass equal values. For example, Dispatch
                // going from false to true gives ("dispatch", false, true).
                ActivateNotificationFeature("window", current.Enabled, dialog.Master);
                ActivateNotificationFeature("dispatch", current.Dispatch, dialog.Dispatch);
                ActivateNotificationFeature("beforeShelf", current.BeforeShelf, dialog.BeforeShelf);
                ActivateNotificationFeature("safePackQr", current.SafePackQr, dialog.SafePackQr);
                ActivateNotificationFeature("bagQr", current.BagQr, dialog.BagQr);
                current.Enabled = dialog.Master;
                current.Dispatch = dialog.Dispatch;
                current.BeforeShelf = dialog.BeforeShelf;
                current.SafePackQr = dialog.SafePackQr;
                current.BagQr = dialog.BagQr;
                SaveSettings();
            }

            // The row refresh and the focus return run on every result, including cancel, and
            // focus goes back to the button that opened the dialog.
            UpdateShelfReminderRow();
            ShelfReminderButton.Focus(FocusState.Programmatic);
        }

        // --- Выход лицензии посреди сессии -----------------------------------

        /// <summary>
        /// Диалог выхода лицензии: лицензия либо истекла, либо отозвана.
        /// Основная кнопка – продление, вторая – ввод ключа, кнопка закрытия – техническая поддержка.
        /// </summary>
        /// <param name="kind">Вид выхода (expired / revoked).</param>
        /// <param name="expiresAt">Срок доступа – для кейса истечения.</param>
        /// <param name="message">Пояснение с сервера – для кейса отзыва.</param>
        /// <returns>
        /// <see cref="pridevio.Services.LicenseLossDialogExit.EnterKey"/> – выбран ввод ключа;
        /// иначе <see cref="pridevio.Services.LicenseLossDialogExit.Close"/> или
        /// <see cref="pridevio.Services.LicenseLossDialogExit.NotShown"/> по маркеру закрытия.
        /// Исключение наружу не выходит.
        /// </returns>
        public async Task<pridevio.Services.LicenseLossDialogExit> ShowLicenseLostDialogAsync(
            pridevio.Licensing.LicenseStateKind kind,
            DateTime? expiresAt,
            string? message)
        {
            // shown is declared outside the try, so the finally can detach handlers from the
            // dialog even when ShowAsync throws.
            ContentDialog? shown = null;
            try
            {
                // Only Expired selects the expired texts; any other kind uses the revoked texts.
                bool expired = kind == pridevio.Licensing.LicenseStateKind.Expired;
                string title = expired
                    ? GetString("MainWindow_LicenseLostExpiredTitle")
                    : GetString("MainWindow_LicenseLostRevokedTitle");
                string body;
                if (expired)
                {
                    // With an expiry time, the body shows its local date in short-date format via
                    // LicenseClock.ToLocal; without one, it uses the generic expired text.
                    body = expiresAt.HasValue
                        ? FormatString("MainWindow_LicenseLostExpiredBody_Format",
                            pridevio.Licensing.LicenseClock.ToLocal(expiresAt.Value).ToString("d"))
                        : GetString("MainWindow_LicenseLostExpiredBody");
                }
                else
                {
                    body = GetString("MainWindow_LicenseLostRevokedBody");
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        // A non-blank server message comes first, followed by an empty line and
                        // then the standard revoked text.
                        body = message + Environment.NewLine + Environment.NewLine + body;
                    }
                }

                var bodyText = new TextBlock
                {
                    Text = body,
                    TextWrapping = TextWrapping.Wrap,
                };
                // The hint starts collapsed and is handed to AttachLossDialog together with the
                // dialog.
                var hintText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 0),
                    Opacity = 0.7,
                    Visibility = Visibility.Collapsed,
                };
                var panel = new StackPanel();
                panel.Children.Add(bodyText);
                panel.Children.Add(hintText);

                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = panel,
                    PrimaryButtonText = GetString("MainWindow_LicenseLostRenewButton"),
                    SecondaryButtonText = GetString("MainWindow_LicenseLostEnterKeyButton"),
                    CloseButtonText = GetString("MainWindow_LicenseLostSupportButton"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Content.XamlRoot,
                };
                // shown is assigned before the Loaded and Opened lambdas are subscribed, so the
                // null-forgiving shown! in them refers to this dialog.
                shown = dialog;
                // WinUI по умолчанию ограничивает ContentDialog 548 epx – расширяем до 640.
                dialog.Resources["ContentDialogMaxWidth"] = 640.0;
                // Button labels are wrapped on both Loaded and Opened.
                dialog.Loaded += (_, _) => WrapDialogButtonLabels(shown!);
                dialog.Opened += (_, _) => WrapDialogButtonLabels(shown!);
                ApplyTrialLossVariant(dialog, bodyText);
                dialog.CloseButtonClick += OnCloseButtonClick;
                dialog.PrimaryButtonClick += OnPrimaryButtonClick;
                dialog.Closing += OnClosing;

                AttachLossDialog(dialog, hintText, kind);
                pridevio.Services.LicenseLossDialogExit exit;
                // The Secondary button means key entry. Any other result maps to Close only if
                // _lossDialogClosingByLicense was set during the dialog; otherwise it maps to
                // NotShown.
                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Secondary)
                {
                    exit = pridevio.Services.LicenseLossDialogExit.EnterKey;
                }
                else
                {
                    exit = _lossDialogClosingByLicense
                        ? pridevio.Services.LicenseLossDialogExit.Close
                        : pridevio.Services.LicenseLossDialogExit.NotShown;
                }
                return exit;
            }
            catch (Exception)
            {
                // Every exception becomes NotShown, so callers never see this method throw.
                return pridevio.Services.LicenseLossDialogExit.NotShown;
            }
            finally
            {
                if (shown != null)
                {
                    DetachLossDialog(shown);
                }
                // The flag is reset on every exit, so the next dialog starts with it false and an
                // old value cannot turn its result into Close.
                _lossDialogClosingByLicense = false;
            }
        }
    }
}
