/*
 * Shows two modal dialogs on the main window. The first is a licence activation dialog. When a
 * licence is required, it shows itself again until _isLicensed is true. The second is a mandatory
 * update notice that can only be dismissed with its primary button. For activation, the method
 * sets the resource language, shows the dialog, logs the outcome, applies any returned snapshot
 * and then checks _isLicensed.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.Windows.AppNotifications;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;
using System.Drawing.Imaging;
using pridevio.Models;
using pridevio.Services;
using pridevio.Windows;
using pridevio.Licensing;
using System.Threading.Tasks;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns false only when building or showing the dialog throws. Errors while applying the
    /// result are reported with the last flag false, and the method still returns true.
    /// </summary>
    private async Task<bool> ShowLicenseActivationDialogAsync(bool isRequired, bool quiet)
        {
            LicenseActivationDialog dialog;
            ContentDialogResult result;
            try
            {
                var language = _settingsService.Settings.PreferredLanguage
                    ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
                SetResourceLanguage(language);

                dialog = new LicenseActivationDialog(language, isRequired)
                {
                    XamlRoot = Content.XamlRoot
                };

                LogDialog("license-activation", "shown",
                    isRequired ? "required" : "optional");
                result = await dialog.ShowAsync();
            }
            catch (Exception dialogError)
            {
                ReportLicenseActivationError(dialogError, quiet, true);
                return false;
            }

            try
            {
                // A null Result means the dialog closed without an outcome, so the button result
                // is logged in place of the licence state kind.
                LogDialog("license-activation",
                    dialog.Result is null ? "closed" : "result",
                    dialog.Result is null ? result.ToString() : dialog.Result.State.Kind.ToString());

                if (dialog.Result is not null)
                {
                    ApplyLicenseSnapshot(dialog.Result);
                }

                // When a licence is required, the method waits 500 ms and calls itself until
                // _isLicensed is true. Retries always pass quiet as false, and their return value
                // is ignored, so the outer call still returns true.
                if (isRequired && !_isLicensed)
                {
                    await Task.Delay(500);
                    await ShowLicenseActivationDialogAsync(true, false);
                }
            }
            catch (Exception licenseError)
            {
                ReportLicenseActivationError(licenseError, quiet, false);
            }
            return true;
        }
    private async Task ShowUpdateMandatoryDialogAsync(UpdateInfo updateInfo, string lastError)
    {
        var title = FormatString("MainWindow_UpdateMandatoryTitle", updateInfo.Version);
        // Release notes that are empty or only whitespace count as missing, so the default message
        // is shown.
        var message = !string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes)
            ? updateInfo.ReleaseNotes
            : GetString("MainWindow_UpdateDefaultMessage");

        var panel = new StackPanel { Spacing = 12 };

        if (!string.IsNullOrWhiteSpace(lastError))
        {
            // Offer a manual download link only when an update error is given.
            var manualLink = new HyperlinkButton { Content = GetString("MainWindow_UpdateManualDownloadLink") };
            manualLink.Click += (_, _) => OpenExternalUrl("https://downloads.example/skachat");
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                Title = GetString("MainWindow_UpdateFailedTitle"),
                Message = lastError,
                IsOpen = true,
                IsClosable = false,
                ActionButton = manualLink
            });
        }

        // Long release notes scroll inside a 400-unit height, so they don't stretch the dialog.
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 400,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 }
        });

        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = GetString("MainWindow_UpdatePrimaryButton"),
            DefaultButton = ContentDialogButton.Primary
        };

        dialog.XamlRoot = this.Content.XamlRoot;
        // Block closing the dialog (Esc, click outside) other than through the primary button.
        dialog.Closing += (s, e) =>
        {
            if (e.Result != ContentDialogResult.Primary) e.Cancel = true;
        };
        // Completes only after the primary button is pressed, because every other close is
        // cancelled.
        await dialog.ShowAsync();
    }

    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
        /// <summary>
        /// The two padding fields enlarge the keyboard record so that INPUT matches the size of the
        /// Win32 input union, whose largest member is the mouse record.
        /// </summary>
        private uint padding1;
        private uint padding2;
    }
}
