/*
 * Hosts a feedback form: the constructor fills the labels through Messages.Translate, sizes and
 * centers the window, shows system details from FeedbackService, and follows the system light/dark
 * setting and backdrop. Send checks the description and the optional email, locks the form, builds
 * a FeedbackData from the inputs and awaits FeedbackService.SendFeedbackAsync. On success the
 * returned identifier is shown for two seconds before the window closes. On failure or exception
 * the error is shown and the form is unlocked so the user can try again. The theme code shares one
 * UISettings instance, and the theme is re-applied on the UI thread whenever system colors change.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using System;
using System.Globalization;
using System.Threading.Tasks;
using WinRT.Interop;

namespace pridevio.Windows {
    /// <summary>
    ///     User feedback submission window.
    /// </summary>
    public sealed partial class FeedbackWindow : Window {
        /// <summary>
        /// Created in the constructor before FillSystemInfo, which reads system details from it;
        /// SendButton_Click also sends through it.
        /// </summary>
        private readonly FeedbackService _feedback;
        /// <summary>
        /// ApplyThemeFromSystem creates this lazily and SubscribeThemeChanges replaces it with the
        /// instance it listens to, so later theme reads use the subscribed object.
        /// </summary>
        private global::Windows.UI.ViewManagement.UISettings? _uiSettings;

        public FeedbackWindow() {
            InitializeComponent();

            // Apply theme from system settings first
            try { ApplyThemeFromSystem(); } catch (Exception) { }

            // Must exist before FillSystemInfo below, which calls into it.
            _feedback = new FeedbackService();

            ApplyLocalization();
            // Gives the window a fixed 600x700 size, centered on the nearest display's work area.
            InitWindowBounds();
            FillSystemInfo();

            // Subscribe to live theme changes
            try { SubscribeThemeChanges(); } catch (Exception) { }

            // Apply backdrop/transparency
            try { ApplySystemBackdrop(); } catch (Exception) { }
        }

        // ── Localization ──────────────────────────────────────────────────────

        private void ApplyLocalization() {
            Title = Messages.Translate("FeedbackWindow_Title");
            HeaderTitle.Text = Messages.Translate("FeedbackWindow_HeaderTitle.Text");
            HeaderSubtitle.Text = Messages.Translate("FeedbackWindow_HeaderSubtitle.Text");
            CategoryLabel.Text = Messages.Translate("FeedbackWindow_CategoryLabel.Text");
            CategoryItemReportBug.Content = Messages.Translate("FeedbackWindow_CategoryItemReportBug.Content");
            CategoryItemFeature.Content = Messages.Translate("FeedbackWindow_CategoryItemFeature.Content");
            CategoryItemPrinting.Content = Messages.Translate("FeedbackWindow_CategoryItemPrinting.Content");
            CategoryItemRecognition.Content = Messages.Translate("FeedbackWindow_CategoryItemRecognition.Content");
            CategoryItemOther.Content = Messages.Translate("FeedbackWindow_CategoryItemOther.Content");
            EmailLabel.Text = Messages.Translate("FeedbackWindow_EmailLabel.Text");
            EmailHint.Text = Messages.Translate("FeedbackWindow_EmailHint.Text");
            DescriptionLabel.Text = Messages.Translate("FeedbackWindow_DescriptionLabel.Text");
            IncludeLogsTitle.Text = Messages.Translate("FeedbackWindow_IncludeLogsTitle.Text");
            IncludeLogsSubtitle.Text = Messages.Translate("FeedbackWindow_IncludeLogsSubtitle.Text");
            SystemInfoLabel.Text = Messages.Translate("FeedbackWindow_SystemInfoLabel.Text");
            CancelButton.Content = Messages.Translate("FeedbackWindow_CancelButton.Content");
            SendButton.Content = Messages.Translate("FeedbackWindow_SendButton.Content");
        }

        // ── Window initialization ─────────────────────────────────────────────

        private void InitWindowBounds() {
            var hwnd = WindowNative.GetWindowHandle(this);
            var winId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWin = AppWindow.GetFromWindowId(winId);
            // Without an AppWindow the window keeps its default size and position.
            if (appWin is null) return;

            appWin.Resize(new global::Windows.Graphics.SizeInt32(600, 700));

            // Center on screen
            var area = DisplayArea.GetFromWindowId(winId, DisplayAreaFallback.Nearest);
            if (area is not null) {
                // A 1920x1040 work area at (0,0) gives x = (1920-600)/2 = 660 and y = (1040-700)/2
                // = 170; a work area smaller than the window gives a negative offset.
                int x = area.WorkArea.X + (area.WorkArea.Width - 600) / 2;
                int y = area.WorkArea.Y + (area.WorkArea.Height - 700) / 2;
                appWin.Move(new global::Windows.Graphics.PointInt32(x, y));
            }
        }

        private void FillSystemInfo() {
            var info = _feedback.GetSystemInfo();
            // The six values are passed by position, so the translated format must refer to them
            // in this order; numbers are formatted with the UI culture.
            SystemInfoTextBlock.Text = string.Format(
                CultureInfo.CurrentUICulture,
                Messages.Translate("FeedbackWindow_SystemInfoFormat"),
                info.AppVersion,
                info.WindowsVersion,
                info.MachineName,
                info.ProcessorCount,
                info.TotalMemory,
                info.PrimaryScreen);
        }

        // ── Send button ───────────────────────────────────────────────────────

        private async void SendButton_Click(object sender, RoutedEventArgs e) {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text)) {
                // Whitespace-only text counts as empty, and nothing is sent.
                ShowStatus(Messages.Translate("FeedbackWindow_StatusDescriptionRequired"), isError: true);
                return;
            }

            var email = EmailTextBox.Text.Trim();
            // Email is optional: an empty field skips validation and is sent as an empty string.
            if (email.Length > 0 && !IsValidEmail(email)) {
                ShowStatus(Messages.Translate("FeedbackWindow_StatusEmailInvalid"), isError: true);
                return;
            }

            // Disabling every input and both buttons blocks a second submission while the request
            // is pending.
            SetUIEnabled(false);
            LoadingRing.Visibility = Visibility.Visible;
            ShowStatus(Messages.Translate("FeedbackWindow_StatusSending"));

            try {
                // IncludeLogs falls back to true when the checkbox state is indeterminate (null).
                var data = new FeedbackData {
                    Category = SelectedCategory(),
                    Description = DescriptionTextBox.Text.Trim(),
                    UserEmail = email,
                    IncludeLogs = IncludeLogsCheckBox.IsChecked ?? true
                };

                var result = await _feedback.SendFeedbackAsync(data);

                if (result.Success) {
                    ShowStatus(string.Format(CultureInfo.CurrentUICulture,
                        Messages.Translate("FeedbackWindow_StatusSuccess"), result.TicketId));
                    // The controls stay disabled during this pause, so nothing can be resent
                    // before the window closes.
                    await Task.Delay(2000); // Give user time to read the ticket ID
                    Close();
                } else {
                    ShowStatus(string.Format(CultureInfo.CurrentUICulture,
                        Messages.Translate("FeedbackWindow_StatusServiceError"), result.ErrorMessage), isError: true);
                    // The form is re-enabled only after a failure, so the user can correct the
                    // input and resend.
                    SetUIEnabled(true);
                }
            } catch (Exception ex) {
                ShowStatus(string.Format(CultureInfo.CurrentUICulture,
                    Messages.Translate("FeedbackWindow_StatusException"), ex.Message), isError: true);
                SetUIEnabled(true);
            } finally {
                // Runs on every path, including after Close on success.
                LoadingRing.Visibility = Visibility.Collapsed;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

        // ── Helpers ───────────────────────────────────────────────────────────

        private static bool IsValidEmail(string email) =>
            System.Net.Mail.MailAddress.TryCreate(email, out var addr) && addr.Address == email;

        /// <summary>
        /// Maps combo box positions to the category codes sent to the service, so it depends on the
        /// order of the combo box items; no selection (-1) or any later item yields "other".
        /// </summary>
        private string SelectedCategory() => CategoryComboBox.SelectedIndex switch {
            0 => "bug",
            1 => "feature",
            2 => "print",
            3 => "ocr",
            _ => "other"
        };

        private void SetUIEnabled(bool enabled) {
            CategoryComboBox.IsEnabled = enabled;
            EmailTextBox.IsEnabled = enabled;
            DescriptionTextBox.IsEnabled = enabled;
            IncludeLogsCheckBox.IsEnabled = enabled;
            SendButton.IsEnabled = enabled;
            CancelButton.IsEnabled = enabled;
        }

        /// <summary>
        /// Errors use the critical fill brush and other messages the primary text brush, both
        /// looked up in the application resources on each call.
        /// </summary>
        private void ShowStatus(string message, bool isError = false) {
            StatusTextBlock.Text = message;

            var primaryBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)Application.Current.Resources["TextFillColorPrimaryBrush"];
            var errorBrush   = (Microsoft.UI.Xaml.Media.SolidColorBrush)Application.Current.Resources["SystemFillColorCriticalBrush"];

            StatusTextBlock.Foreground = isError ? errorBrush : primaryBrush;
        }

        private void ApplyThemeFromSystem() {
            try {
                _uiSettings ??= new global::Windows.UI.ViewManagement.UISettings();
                var bg = _uiSettings.GetColorValue(global::Windows.UI.ViewManagement.UIColorType.Background);
                // R+G+B ranges from 0 to 765, so 382 is about half: a black background (0) selects
                // Dark and a white one (765) selects Light.
                bool isDark = (bg.R + bg.G + bg.B) < 382; // threshold for light/dark
                // The theme is requested on the root content element; if the content is not a
                // FrameworkElement, the theme is left unchanged.
                if (Content is FrameworkElement fe)
                    fe.RequestedTheme = isDark ? ElementTheme.Dark : ElementTheme.Light;
            } catch (Exception) { }
        }

        private void SubscribeThemeChanges() {
            try {
                // Captured on the constructing UI thread because ColorValuesChanged may fire on
                // another thread; the handler re-applies the theme through this queue.
                var dq = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
                var settings = new global::Windows.UI.ViewManagement.UISettings();
                _uiSettings = settings;
                global::Windows.Foundation.TypedEventHandler<global::Windows.UI.ViewManagement.UISettings, object> handler = (_, _) => {
                    dq?.TryEnqueue(() => {
                        try { ApplyThemeFromSystem(); } catch (Exception) { }
                    });
                };
                settings.ColorValuesChanged += handler;
                // Detaching on Closed stops the settings object from calling into a closed window.
                Closed += (_, _) => settings.ColorValuesChanged -= handler;
            } catch (Exception) { }
        }

        private void ApplySystemBackdrop() {
            try {
                // Build 22000 is the first Windows 11 build; there the Mica backdrop is used and
                // the grid is made transparent so the backdrop shows through.
                if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) {
                    SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
                    if (RootGrid != null)
                        RootGrid.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
                }
                else {
                    // Older systems get the opaque page background brush from the theme resources
                    // instead.
                    if (RootGrid != null && Application.Current.Resources.TryGetValue("ApplicationPageBackgroundThemeBrush", out var brush) && brush is Microsoft.UI.Xaml.Media.SolidColorBrush scb)
                        RootGrid.Background = scb;
                }
            }
            catch {
                // If setting the backdrop throws, the same opaque brush is used as a fallback.
                if (RootGrid != null && Application.Current.Resources.TryGetValue("ApplicationPageBackgroundThemeBrush", out var brush) && brush is Microsoft.UI.Xaml.Media.SolidColorBrush scb)
                    RootGrid.Background = scb;
            }
        }
    }
}
