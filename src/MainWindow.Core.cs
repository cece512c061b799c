/*
 * Keeps the main window's size, position and status panel in step with the display, the capture
 * settings and the printer. Handlers from SetupWindowSizeMonitoring re-clamp the window to
 * DIP-based limits of its display on activation, move, resize or presenter change, and save its
 * bounds. ConfigureWindowSizeConstraints sets matching limits on the presenter. The Update*Status
 * methods recolor icons and texts from the capture, print and monitor services; the printer lookup
 * runs on a worker thread and only the newest result reaches the UI thread. The rest starts or
 * stops capture by profile, takes an area and preview, and forces the window forward through Win32
 * calls.
 */
using System;


using System.Drawing;

using System.Drawing.Imaging;

using System.Drawing.Printing;

using System.IO;

using System.IO.Compression;

using System.Linq;

using System.Runtime.InteropServices;

using System.Runtime.InteropServices.WindowsRuntime;

using System.Threading;

using System.Threading.Tasks;

using Microsoft.UI;

using Microsoft.UI.Windowing;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Automation;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Input;

using Microsoft.UI.Xaml.Media;

using WinRT.Interop;

using Point = System.Drawing.Point;

using Rectangle = System.Drawing.Rectangle;

using Windows.Graphics;

using Windows.Graphics.Imaging;

using Windows.Storage.Streams;

using Microsoft.UI.Xaml.Media.Imaging;

using Microsoft.UI.Xaml.Navigation;

using Windows.Foundation;



using pridevio.Helpers;

using pridevio.Models;

using pridevio.Services;

using pridevio.Windows;

namespace pridevio;

    public sealed partial class MainWindow


    {
        private void CheckScreenResolution()
        {
            // Looks up the display holding this window, falling back to the primary display when
            // the window is on none.
            var display = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)), 
                Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
            if (display != null)
            {
                var workArea = display.WorkArea;
                if (workArea.Width > 3840 || workArea.Height > 2160)
                {
                }
            }
        }

        /// <summary>
        /// Subscribes the size and scaling handlers. Each call adds another pair of handlers, so it
        /// belongs in one-time setup. If the app window or its display can't be found, nothing is
        /// subscribed, and any exception is swallowed.
        /// </summary>
        private void SetupWindowSizeMonitoring()
        {
            try
            {
                var appWindow = GetAppWindow();
                if (appWindow != null)
                {
                    var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
                    if (display != null)
                    {
                        // On activation the presenter is treated as unchanged, so only the clamp
                        // to the current display runs.
                        Activated += (s, e) => 
                        {
                            UpdateWindowSizeIfNeeded(false);
                            UpdateContentScaling();
                        };
                        
                        appWindow.Changed += (s, e) => 
                        {
                            // Change events that touch neither position, presenter nor size are
                            // ignored.
                            if (e.DidPositionChange || e.DidPresenterChange || e.DidSizeChange)
                            {
                                UpdateWindowSizeIfNeeded(e.DidPresenterChange);
                                UpdateContentScaling();
                                
                                // Save bounds on position/size changes
                                if (e.DidSizeChange || e.DidPositionChange)
                                {
                                    SaveWindowBounds();
                                }
                            }
                        };
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pushes min and max sizes to an OverlappedPresenter so the user can't drag the window
        /// outside them; other presenter kinds are left alone. The DIP limits are turned into
        /// physical pixels with the current scale, so the same limits give larger pixel values at
        /// 150% scaling. Unlike ClampSizeToLimits, the maximum here is not capped by the work area.
        /// </summary>
        private void ConfigureWindowSizeConstraints()
        {
            try
            {
                var appWindow = GetAppWindow();
                if (appWindow == null)
                {
                    return;
                }

                if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
                {
                    // Uses the XAML root's rasterization scale once content is loaded, otherwise
                    // the DPI of the window itself.
                    var scale = this.Content?.XamlRoot?.RasterizationScale ?? Helpers.DpiHelper.GetWindowDpiScale(this);
                    var currentSize = appWindow.Size;
                    var currentWidthDip = currentSize.Width / scale;
                    // A window narrower than 720 DIP gets a 720 DIP minimum height; from 720 DIP
                    // wide the MinHeightWideEpx value applies. At scale 1.5 a 1200 px wide window
                    // is 800 DIP wide, so it takes the wide minimum.
                    var minHeightDip = currentWidthDip >= 720.0 ? MinHeightWideEpx : 720.0;
                    var minWidthPx = (int)Math.Round(MinWidthEpx * scale);
                    var minHeightPx = (int)Math.Round(minHeightDip * scale);
                    var maxWidthPx = (int)Math.Round(MaxWidthEpx * scale);
                    var maxHeightPx = (int)Math.Round(MaxHeightEpx * scale);

                    presenter.PreferredMinimumWidth = minWidthPx;
                    presenter.PreferredMinimumHeight = minHeightPx;
                    presenter.PreferredMaximumWidth = maxWidthPx;
                    presenter.PreferredMaximumHeight = maxHeightPx;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resizes the window when its size falls outside the limits allowed by the screen and scaling.
        /// </summary>
        private void UpdateWindowSizeIfNeeded(bool presenterChanged = false)
        {
            try
            {
                var appWindow = GetAppWindow();
                if (appWindow == null)
                {
                    return;
                }

                // The work area of the window's display, or the primary display, bounds the size,
                // so moving the window to a smaller monitor can shrink it.
                var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
                if (display == null)
                {
                    return;
                }

                var currentSize = appWindow.Size;
                var workArea = display.WorkArea;
                // Calculate maximum allowed size based on screen and scaling
                var maxAllowedSize = ClampSizeToLimits(currentSize, workArea);

                // The comparison matters because Resize raises appWindow.Changed, which calls this
                // method again; the second pass finds the size already clamped and stops there.
                if (maxAllowedSize.Width != currentSize.Width || maxAllowedSize.Height != currentSize.Height)
                {
                    appWindow.Resize(maxAllowedSize);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the grid's laid-out size and returns early when the grid is missing or not yet
        /// laid out (zero width); exceptions are swallowed.
        /// </summary>
        private void UpdateContentScaling()
        {
            try
            {
                if (MainGrid == null)
                {
                    return;
                }
                var width = MainGrid.ActualWidth;
                var height = MainGrid.ActualHeight;
                if (width <= 0)
                {
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns currentSize clamped in physical pixels: width between MinWidthEpx and the
        /// smaller of MaxWidthEpx and the work area, height between a width-dependent minimum and
        /// the smaller of MaxHeightEpx and the work area, with every DIP limit converted using the
        /// current scale.
        /// </summary>
        private SizeInt32 ClampSizeToLimits(SizeInt32 currentSize, RectInt32 workArea)
        {
            var scale = this.Content?.XamlRoot?.RasterizationScale ?? Helpers.DpiHelper.GetWindowDpiScale(this);
            var currentWidthDip = currentSize.Width / scale;
            var minHeightDip = currentWidthDip >= 720.0 ? MinHeightWideEpx : 720.0;

            var minWidthPx = (int)Math.Round(MinWidthEpx * scale);
            // Dividing the work area by scale gives it in DIP, so the maximum is the smaller of
            // the fixed limit and the screen; multiplying back returns pixels. A 1920 px wide work
            // area at scale 1.5 allows 1280 DIP.
            var maxWidthDip = Math.Min(MaxWidthEpx, workArea.Width / scale);
            var maxWidthPx = (int)Math.Round(maxWidthDip * scale);
            var minHeightPx = (int)Math.Round(minHeightDip * scale);
            var maxHeightDip = Math.Min(MaxHeightEpx, workArea.Height / scale);
            var maxHeightPx = (int)Math.Round(maxHeightDip * scale);

            // Math.Clamp throws when its lower bound exceeds its upper bound, so the lower bound
            // is capped by the upper one. With a 600 px high work area and a minHeightPx of 1080,
            // both bounds become 600 and the height is set to 600 instead of throwing; the minimum
            // gives way to the screen.
            var targetWidth = Math.Clamp(currentSize.Width, Math.Min(minWidthPx, Math.Min(maxWidthPx, workArea.Width)), Math.Min(maxWidthPx, workArea.Width));
            var targetHeight = Math.Clamp(currentSize.Height, Math.Min(minHeightPx, Math.Min(maxHeightPx, workArea.Height)), Math.Min(maxHeightPx, workArea.Height));

            return new SizeInt32(targetWidth, targetHeight);
        }

        /// <summary>
        /// Centers targetSize in the work area with integer division: X 0, width 1920 and target
        /// 1200 give x = 360. A target larger than the area gives a negative offset, so the window
        /// starts before the area's left or top edge.
        /// </summary>
        private void CenterWindowWithinWorkArea(AppWindow appWindow, RectInt32 workArea, SizeInt32 targetSize)
        {
            var x = workArea.X + (workArea.Width - targetSize.Width) / 2;
            var y = workArea.Y + (workArea.Height - targetSize.Height) / 2;
            appWindow.MoveAndResize(new RectInt32(x, y, targetSize.Width, targetSize.Height));
        }

        /// <summary>
        /// Everything here follows from one flag, whether the stored capture area has positive
        /// width and height: icon, colors, button text, glyph and style, and whether preview is
        /// allowed.
        /// </summary>
        private void UpdateCaptureAreaStatus()
        {
            var selectedArea = _captureService.Settings.CaptureArea;
            var hasArea = selectedArea.Width > 0 && selectedArea.Height > 0;

            CaptureAreaStatusIcon.Glyph = hasArea ? "\uE73E" : "\uE738";

            CaptureAreaStatusIcon.Foreground = hasArea
                ? (SolidColorBrush)Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Application.Current.Resources["PendingBrush"];

            CaptureAreaStatusText.Text = hasArea ? GetString("MainWindow_CaptureAreaStatus_Selected") : GetString("MainWindow_CaptureAreaStatus_NotSelected");

            CaptureAreaStatusText.Foreground = hasArea
                ? (SolidColorBrush)Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Application.Current.Resources["PendingBrush"];

            SelectAreaButtonTextBlock.Text = hasArea ? GetString("MainWindow_ChangeAreaButtonText") : GetString("MainWindow_SelectAreaButtonText");
            // Keeps the button's accessible name equal to its visible text after the text changes.
            AutomationProperties.SetName(SelectAreaButton, SelectAreaButtonTextBlock.Text);
            SelectAreaButtonIcon.Glyph = hasArea ? "\uE70F" : "\uE7B3";

            SelectAreaButton.Style = hasArea
                ? (Style)Application.Current.Resources["ModernButtonStyle"]
                : (Style)Application.Current.Resources["ModernAccentButtonStyle"];

            // Preview needs an area to capture, so it stays disabled until one exists.
            PreviewCaptureButton.IsEnabled = hasArea;
        }

        /// <summary>
        /// With no printer name the pending state is set at once; otherwise the slow lookup runs on
        /// the thread pool and its result is applied later on the UI thread.
        /// </summary>
        private void UpdatePrinterStatus()
        {
            var currentPrinter = _printService.Settings.PrinterName;

            if (string.IsNullOrEmpty(currentPrinter))
            {
                PrinterStatusIcon.Glyph = "\uE738";
                PrinterStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["PendingBrush"];
                PrinterStatusText.Text = GetString("MainWindow_PrinterStatus_NotSelected");
                PrinterStatusText.Foreground = (SolidColorBrush)Application.Current.Resources["PendingBrush"];
                return;
            }

            // Each lookup takes a new version number; a result whose version is no longer the
            // latest when it finishes is discarded. With calls 1 and 2 in flight, only the one
            // holding version 2 is applied, so an older, slower lookup can't overwrite a newer
            // one.
            var version = Interlocked.Increment(ref _printerStatusVersion);
            _ = Task.Run(() => GetPrinterStatusInfo(currentPrinter))
                .ContinueWith(task =>
                {
                    // Faulted or canceled lookups are dropped too, and task.Result is read only
                    // after a successful run, leaving the previous status on screen.
                    if (task.Status != TaskStatus.RanToCompletion || version != Volatile.Read(ref _printerStatusVersion))
                    {
                        return;
                    }

                    var (statusKey, isReady) = task.Result;
                    // UI elements may only be touched on the dispatcher thread, so the update is
                    // queued there; if _ui is null nothing is shown.
                    _ui?.TryEnqueue(() => ApplyPrinterStatus(statusKey, isReady));
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Ready statuses get the checkmark brush and every other status the warning brush; the
        /// text comes from the resource key chosen by GetPrinterStatusInfo.
        /// </summary>
        private void ApplyPrinterStatus(string statusKey, bool isReady)
        {
            PrinterStatusIcon.Glyph = isReady ? "\uE73E" : "\uE7BA";
            PrinterStatusIcon.Foreground = isReady
                ? (SolidColorBrush)Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Application.Current.Resources["AppWarningBrush"];

            PrinterStatusText.Text = GetString(statusKey);
            PrinterStatusText.Foreground = isReady
                ? (SolidColorBrush)Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Application.Current.Resources["AppWarningBrush"];
        }

        /// <summary>
        /// Maps a printer to a status resource key and readiness flag through checks in a fixed
        /// order: not installed, remote-session port, WMI offline, then print queue flags. Earlier
        /// checks win, so a jammed printer that is also out of paper reports Error, not PaperOut.
        /// It runs off the UI thread and catches every exception.
        /// </summary>
        private static (string statusKey, bool isReady) GetPrinterStatusInfo(string printerName)
        {
            try
            {
                // The match ignores case, so a stored name that differs only in case still counts
                // as installed.
                var printers = PrinterSettings.InstalledPrinters.Cast<string>();
                if (!printers.Any(p => p.Equals(printerName, StringComparison.OrdinalIgnoreCase)))
                {
                    return ("MainWindow_PrinterStatus_NotFound", false);
                }

                var (offlineWmi, portName) = GetPrinterWmiInfo(printerName);
                // A remote-session port is reported ready before the offline flag is read, so such
                // a printer never shows as offline here.
                if (IsTerminalServicesPort(portName))
                {
                    return ("MainWindow_PrinterStatus_Remote", true);
                }
                if (offlineWmi)
                {
                    return ("MainWindow_PrinterStatus_Offline", false);
                }
                // If the print queue can't be opened or read, the printer is still installed, so
                // the result falls back to a ready 'Selected' status instead of an error.
                try
                {
                    using var printServer = new System.Printing.LocalPrintServer();
                    using var queue = printServer.GetPrintQueue(printerName);
                    queue.Refresh();

                    if (queue.IsOffline || queue.IsNotAvailable)
                    {
                        return ("MainWindow_PrinterStatus_Offline", false);
                    }
                    if (queue.IsInError || queue.IsDoorOpened || queue.IsPaperJammed)
                    {
                        return ("MainWindow_PrinterStatus_Error", false);
                    }
                    if (queue.IsOutOfPaper)
                    {
                        return ("MainWindow_PrinterStatus_PaperOut", false);
                    }
                    if (queue.IsPaused || queue.NeedUserIntervention)
                    {
                        return ("MainWindow_PrinterStatus_Paused", false);
                    }
                    if (queue.IsBusy || queue.IsPrinting)
                    {
                        return ("MainWindow_PrinterStatus_Busy", true);
                    }
                    return ("MainWindow_PrinterStatus_Ready", true);
                }
                catch
                {
                    return ("MainWindow_PrinterStatus_Selected", true);
                }
            }
            catch
            {
                // Failures before the queue check, such as listing installed printers, give an
                // Unknown status that is not ready.
                return ("MainWindow_PrinterStatus_Unknown", false);
            }
        }

        /// <summary>
        /// Reads the offline state and port name of one printer through WMI. Only the first
        /// matching row is read; no match or any error yields (false, null), and the caller then
        /// moves on to the print queue checks.
        /// </summary>
        private static (bool offline, string? portName) GetPrinterWmiInfo(string printerName)
        {
            try
            {
                // Backslashes and single quotes are escaped so names with path separators or
                // apostrophes still form a valid quoted WQL string.
                var query = "SELECT WorkOffline, PrinterStatus, PortName FROM Win32_Printer WHERE Name = '" + printerName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                using var searcher = new System.Management.ManagementObjectSearcher(query);
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    var portName = obj["PortName"]?.ToString();
                    var workOfflineValue = obj["WorkOffline"];
                    // The value is boxed; only a real bool true matches, so a missing or null
                    // property counts as online.
                    if (workOfflineValue is bool workOffline && workOffline)
                    {
                        return (true, portName);
                    }
                    var printerStatusValue = obj["PrinterStatus"];
                    // PrinterStatus arrives as a ushort; values 6 and 7 count as offline, any
                    // other value or type as online.
                    if (printerStatusValue is ushort printerStatus && (printerStatus == 6 || printerStatus == 7))
                    {
                        return (true, portName);
                    }
                    return (false, portName);
                }
            }
            catch
            {
            }
            return (false, null);
        }

        /// <summary>
        /// Matches port names of the form TS followed by a digit, ignoring case: 'TS001' and 'ts5'
        /// match, 'TS' and 'TSA1' do not. The length check runs before the index, so a bare 'TS'
        /// can't throw.
        /// </summary>
        private static bool IsTerminalServicesPort(string? portName)
        {
            if (string.IsNullOrEmpty(portName))
            {
                return false;
            }

            return portName.StartsWith("TS", StringComparison.OrdinalIgnoreCase) &&
                   portName.Length >= 3 &&
                   char.IsDigit(portName[2]);
        }

        /// <summary>
        /// Only the icon is updated; a label size counts as set when both millimetre dimensions are
        /// positive.
        /// </summary>
        private void UpdateLabelSizeStatus()
        {
            var hasLabelSize = _printService.Settings.LabelWidthMm > 0 && _printService.Settings.LabelHeightMm > 0;

            LabelSizeStatusIcon.Glyph = hasLabelSize ? "\uE73E" : "\uE738";

            LabelSizeStatusIcon.Foreground = hasLabelSize
                ? (SolidColorBrush)Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Application.Current.Resources["PendingBrush"];
        }

        /// <summary>
        /// Sets the capture icon, Start/Stop availability and status text by profile. Without a
        /// profile the button is disabled and a prompt shown; the Wildberries profile returns
        /// without touching any control; the bridge profile sets only the icon; all other profiles
        /// follow the screen capture state.
        /// </summary>
        private void UpdateCaptureStatus()
        {
            if (!IsProfileSelected())
            {
                CaptureStatusIcon.Glyph = "\uE7BA";
                CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["AppWarningBrush"];
                StartStopButton.IsEnabled = false;
                StatusTextBlock.Text = Messages.Profile.SelectRequiredStatus;
                return;
            }

            if (_settingsService?.Settings.SelectedProfile == ProfileType.Wildberries)
            {
                return;
            }

            // Precedence: bridge unavailable or monitoring not allowed is a warning; monitoring
            // with a fresh receiving or shelf session is ready; any partial sign (session,
            // monitoring or fresh browser session) is pending; nothing at all is a warning. Button
            // and text stay unchanged in this branch.
            if (IsBridgeProfile())
            {
                var bridgeMonitoring = _ozonMonitorService?.IsMonitoring ?? false;
                var bridgeReady = _ozonMonitorService?.HasFreshActiveReceivingSession == true ||
                                  _ozonMonitorService?.HasFreshActiveShelfSession == true;
                var browserConnected = _ozonMonitorService?.HasFreshBrowserSession ?? false;
                var bridgeAvailable = _ozonMonitorService?.IsBridgeAvailable == true;
                var canMonitor = _ozonMonitorService?.CanStartMonitoring == true;

                if (!bridgeAvailable || !canMonitor)
                {
                    CaptureStatusIcon.Glyph = "\uE7BA";
                    CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["AppWarningBrush"];
                }
                else if (bridgeMonitoring && bridgeReady)
                {
                    CaptureStatusIcon.Glyph = "\uE73E";
                    CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["CheckmarkBrush"];
                }
                else if (bridgeReady || bridgeMonitoring || browserConnected)
                {
                    CaptureStatusIcon.Glyph = "\uE738";
                    CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["PendingBrush"];
                }
                else
                {
                    CaptureStatusIcon.Glyph = "\uE7BA";
                    CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["AppWarningBrush"];
                }

                return;
            }

            // Monitoring counts only when capture is supported, so the capturing flag is ignored
            // otherwise.
            var isMonitoring = IsCaptureSupported && _captureService.IsCapturing;
            var hasCaptureArea = _captureService.HasValidCaptureArea();
            // The pending icon needs the full setup: capture area, printer name and both label
            // dimensions.
            var hasAllSettings = hasCaptureArea &&
                               !string.IsNullOrEmpty(_printService.Settings.PrinterName) &&
                               _printService.Settings.LabelWidthMm > 0 &&
                               _printService.Settings.LabelHeightMm > 0;

            if (!IsCaptureSupported)
            {
                CaptureStatusIcon.Glyph = "\uE7BA";
                CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["AppWarningBrush"];
            }
            else if (isMonitoring)
            {
                CaptureStatusIcon.Glyph = "\uE73E";
                CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["CheckmarkBrush"];
            }
            else if (hasAllSettings)
            {
                CaptureStatusIcon.Glyph = "\uE738";
                CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["PendingBrush"];
            }
            else
            {
                CaptureStatusIcon.Glyph = "\uE7BA";
                CaptureStatusIcon.Foreground = (SolidColorBrush)Application.Current.Resources["AppWarningBrush"];
            }

            // Enabled when licensed, not locked by another operation, and either running (so it
            // can stop) or holding a capture area (so it can start); printer and label size are
            // not needed to press it.
            StartStopButton.IsEnabled = _isLicensed && ((IsCaptureSupported && isMonitoring) || hasCaptureArea) && !IsOperationLocked;
            if (!_isLicensed)
            {
                StatusTextBlock.Text = GetString("MainWindow_StatusRequiresLicense");
            }
            else if (!IsCaptureSupported)
            {
                StatusTextBlock.Text = GetString("MainWindow_CaptureNotSupported");
            }
            else if (isMonitoring)
            {
                // While monitoring, the text resets to waiting only when no number is shown, so a
                // recognized number stays visible.
                if (string.IsNullOrEmpty(_currentRecognizedNumber))
                {
                    StatusTextBlock.Text = GetString("MainWindow_ControlStatus_Waiting");
                }
            }
            else
            {
                // When stopped, a pending not-resumed notice replaces the plain stopped text.
                StatusTextBlock.Text = _captureNotResumedNotice
                    ? GetCaptureNotResumedText()
                    : GetString("MainWindow_StatusStopped");
            }
        }

        /// <summary>
        /// Lets the user pick a capture area: the main window hides, the selection is stored and
        /// saved, and the main window comes back when the selection window closes. The button stays
        /// disabled meanwhile so a second selection window can't be opened from it.
        /// </summary>
        private async void SelectAreaButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage(null))
            {
                return;
            }

            SelectAreaButton.IsEnabled = false;

            try
            {
                Hide();
                // Gives the hide a moment to take effect before the selection window opens.
                await Task.Delay(150);

                var screenSelectionWindow = new ScreenSelectionWindow();

                screenSelectionWindow.SelectionComplete += (_, rect) =>
                {
                    var oldArea = _captureService.Settings.CaptureArea;
                    _captureService.SetCaptureArea(rect);
                    // Usage is recorded only when the area actually changed, while the settings
                    // are saved on every completion.
                    if (_captureService.Settings.CaptureArea != oldArea)
                    {
                        pridevio.Services.Usage.UsageTouched.Note(_settingsService.Settings, pridevio.Services.Usage.UsageRegistry.CaptureArea);
                    }
                    _captureService.SaveCaptureAreaSettings();
                    UpdateAllStatuses();
                };

                // Showing the main window is tied to Closed, so it returns however the selection
                // window ends.
                screenSelectionWindow.Closed += (_, _) =>
                {
                    try
                    {
                        Show();
                        Activate();
                    }
                        catch (Exception)
                    {
                        // Window operation failed - not critical
                    }
                };

                screenSelectionWindow.Activate();
                // The button is re-enabled after this fixed delay, not when the selection window
                // closes.
                await Task.Delay(Constants.Delays.WindowEscapeCheck);
            }
            catch
            {
                try
                {
                    Show();
                }
                catch
                {
                    // ignored
                }

                // After trying to restore the window the exception is rethrown; in an async void
                // handler it goes to the dispatcher, not to a caller.
                throw;
            }
            finally
            {
                SelectAreaButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Captures the area once, runs the OCR preprocessing on it and shows the result in the
        /// preview panel, hiding the main window during the capture when it was visible.
        /// </summary>
        private async void PreviewCaptureButton_Click(object sender, RoutedEventArgs e)
        {
            {
                try
                {
                    var wasVisible = _isVisible;
                    
                    if (wasVisible)
                    {
                        Hide();
                        // Waiting the menu animation delay lets the window finish hiding before
                        // the screen is read.
                        await Task.Delay(Constants.Delays.MenuAnimation);
                    }
                    
                    var capturedImage = _captureService.CapturePreview();

                    if (capturedImage != null)
                    {
                        var processedImage = _captureService.ProcessImageForOCR(capturedImage);
                        // The window owns the preview bitmap: the previous one is disposed before
                        // being replaced. PreviewChanged receives this same instance, which the
                        // next preview will dispose.
                        _previewBitmap?.Dispose();
                        _previewBitmap = processedImage;
                        var imageSource = await ConvertToBitmapImageAsync(processedImage);
                        PreviewImage.Source = imageSource;
                        PreviewBorder.Visibility = Visibility.Visible;
                        
                        // Notify about preview change for settings dialog
                        PreviewChanged?.Invoke(this, processedImage);
                    }
                    else
                    {
                        // A null capture shows a capture error, and the window is still restored
                        // below.
                        StatusTextBlock.Text = GetString("MainWindow_CaptureError");
                    }
                    
                    if (wasVisible)
                        Show();
                }
                catch (Exception ex)
                {
                    // Any failure, including conversion, is shown with its message; the window is
                    // shown again only if _isVisible is set at that point.
                    StatusTextBlock.Text = FormatString("MainWindow_ErrorCapturingPreview", ex.Message);
                    if (_isVisible)
                        Show();
                }
            }
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a XAML BitmapImage through memory streams: save as PNG, decode
        /// to premultiplied BGRA8 pixels, wrap them in a SoftwareBitmap, encode back to PNG and
        /// load that. EXIF orientation and color management are skipped, so pixels pass through as
        /// stored. BitmapImage is a XAML object, so this runs on the UI thread.
        /// </summary>
        private static async Task<BitmapImage> ConvertToBitmapImageAsync(Bitmap bitmap)
        {
            using (var originalMemoryStream = new MemoryStream())
            {
                bitmap.Save(originalMemoryStream, ImageFormat.Png);
                originalMemoryStream.Position = 0;

                using var originalRandomAccessStream = new InMemoryRandomAccessStream();
                // ToArray copies the whole PNG into the random-access stream, which is then
                // rewound so the decoder reads from its start.
                await originalRandomAccessStream.WriteAsync(originalMemoryStream.ToArray().AsBuffer());
                originalRandomAccessStream.Seek(0);

                var decoder = await BitmapDecoder.CreateAsync(originalRandomAccessStream);
                var pixelData = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    new BitmapTransform(),
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                using var softwareBitmap = SoftwareBitmap.CreateCopyFromBuffer(
                    pixelData.DetachPixelData().AsBuffer(),
                    BitmapPixelFormat.Bgra8,
                    (int)decoder.PixelWidth,
                    (int)decoder.PixelHeight);

                using var randomAccessStream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, randomAccessStream);
                encoder.SetSoftwareBitmap(softwareBitmap);
                await encoder.FlushAsync();

                var bitmapImage = new BitmapImage();
                // Rewinds so the image is read from the start of the encoded PNG.
                randomAccessStream.Seek(0);
                await bitmapImage.SetSourceAsync(randomAccessStream);
                return bitmapImage;
            }
        }

        /// <summary>
        /// Starts capture from tray menu
        /// </summary>
        public void StartCaptureFromTray()
        {
            // Tray actions do nothing, without any message, when unlicensed or no profile is
            // selected; otherwise the profile's own start routine runs under the 'tray' trigger.
            if (!_isLicensed)
            {
                return;
            }

            if (!IsProfileSelected())
            {
                return;
            }

            if (IsWildberriesProfile())
            {
                RunWithTrigger("tray", StartWbMonitoring);
                return;
            }

            if (IsBridgeProfile())
            {
                RunWithTrigger("tray", StartOzonMonitoring);
                return;
            }

            RunWithTrigger("tray", StartCapture);
        }

        public void StopCaptureFromTray()
        {
            // Mirrors StartCaptureFromTray with the matching stop routine for each profile.
            if (!_isLicensed)
            {
                return;
            }

            if (!IsProfileSelected())
            {
                return;
            }

            if (IsWildberriesProfile())
            {
                RunWithTrigger("tray", StopWbMonitoring);
                return;
            }

            if (IsBridgeProfile())
            {
                RunWithTrigger("tray", StopOzonMonitoring);
                return;
            }

            RunWithTrigger("tray", StopCapture);
        }

        /// <summary>
        /// Brings window to foreground using Windows API for better reliability (called from tray)
        /// </summary>
        public void ShowFromTray()
        {
            BringToForeground();
        }

        /// <summary>
        /// Brings window to foreground using Windows API for better reliability
        /// </summary>
        public void BringToForeground()
        {
            // Shows the window and pushes it in front of others in layered steps; if any step
            // throws, it falls back to a plain Show and Activate.
            try
            {
                var hWnd = WindowNative.GetWindowHandle(this);
                // Without a native handle there is nothing to bring forward.
                if (hWnd == IntPtr.Zero)
                {
                    return;
                }
                
                // Restore window if minimized
                var appWindow = AppWindow;
                if (appWindow != null)
                {
                    appWindow.Show();
                }
                
                // Restore if minimized
                if (IsIconic(hWnd))
                {
                    // A minimized window needs a restore; a plain show would leave it minimized.
                    ShowWindowWin32(hWnd, SW_RESTORE);
                }
                else
                {
                    ShowWindowWin32(hWnd, SW_SHOW);
                }
                
                // Simulate Alt key press to help bypass foreground restrictions
                // This trick works on Windows 10/11 to allow SetForegroundWindow to succeed
                SimulateAltKeyPress();
                
                // Use AttachThreadInput to get foreground window's thread
                var foregroundWindow = GetForegroundWindow();
                var foregroundThreadId = GetWindowThreadProcessId(foregroundWindow, out _);
                var currentThreadId = GetCurrentThreadId();
                
                // Attach to foreground thread to gain permission
                var attached = false;
                // Input queues are attached only when another thread owns the foreground window;
                // the current thread itself and a zero thread id, when there is no foreground
                // window, are skipped.
                if (foregroundThreadId != currentThreadId && foregroundThreadId != 0)
                {
                    attached = AttachThreadInput(currentThreadId, foregroundThreadId, true);
                }
                
                try
                {
                    // Use HWND_TOPMOST trick to bring window to front above other windows
                    SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                    
                    // Bring window to foreground
                    BringWindowToTop(hWnd);
                    SetForegroundWindow(hWnd);
                    SetActiveWindow(hWnd);
                    SetFocus(hWnd);
                    
                    // Activate the window properly through WinUI
                    Activate();
                    
                    // Use SwitchToThisWindow for more aggressive window activation
                    SwitchToThisWindow(hWnd, true);
                    
                    // Remove HWND_TOPMOST after a short delay to allow window to come to front
                    Task.Delay(500).ContinueWith(_ =>
                    {
                        // The delay continuation runs on a pool thread, so the topmost removal is
                        // queued to the window's dispatcher; the handle is fetched again there and
                        // a zero handle skips the call.
                        DispatcherQueue?.TryEnqueue(() =>
                        {
                            try
                            {
                                var hWndTopmost = WindowNative.GetWindowHandle(this);
                                if (hWndTopmost != IntPtr.Zero)
                                {
                                    SetWindowPos(hWndTopmost, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
                                }
                            }
                            catch
                            {
                                // Ignore errors when removing TOPMOST
                            }
                        });
                    });
                }
                finally
                {
                    // Detach from foreground thread
                    if (attached)
                    {
                        // Detaching in finally keeps the two threads' input from staying joined
                        // even if a call above throws.
                        AttachThreadInput(currentThreadId, foregroundThreadId, false);
                    }
                }
            }
                catch (Exception)
            {
                // If Windows API fails, try fallback method
                try
                {
                    var appWindow = AppWindow;
                    appWindow?.Show();
                    Activate();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Simulates a brief Alt key press to help bypass Windows foreground restrictions.
        /// This trick allows SetForegroundWindow to succeed on Windows 10/11.
        /// </summary>
        private static void SimulateAltKeyPress()
        {
            // Sends one Alt-down and one Alt-up event in a single SendInput call, passing the
            // struct size the call requires; failures are swallowed.
            try
            {
                var inputs = new INPUT[2];
                
                // Alt key down
                inputs[0].type = INPUT_KEYBOARD;
                inputs[0].ki.wVk = VK_MENU;
                inputs[0].ki.dwFlags = 0;
                inputs[0].ki.time = 0;
                inputs[0].ki.dwExtraInfo = IntPtr.Zero;
                
                // Alt key up
                inputs[1].type = INPUT_KEYBOARD;
                inputs[1].ki.wVk = VK_MENU;
                inputs[1].ki.dwFlags = KEYEVENTF_KEYUP;
                inputs[1].ki.time = 0;
                inputs[1].ki.dwExtraInfo = IntPtr.Zero;
                
                SendInput(2, inputs, Marshal.SizeOf<INPUT>());
            }
                catch (Exception)
            {
                // If key simulation fails, continue anyway
            }
        }

        public async Task ShowUpdateDialogIfAvailableAsync(UpdateInfo? updateInfo)
        {
            // A null update info means no update, so no dialog is shown.
            if (updateInfo == null)
            {
                return;
            }

            await ShowUpdateDialogAsync(updateInfo);
        }

        /// <summary>
        /// Starts screen capture after checks in order: operational state, profile, profile
        /// redirect, license, capture support, valid area. Wildberries and bridge profiles go to
        /// their own start routines before the license check here. On success the auto-start
        /// setting is saved as true and the window hides.
        /// </summary>
        private void StartCapture()
        {
            if (BlockIfNotOperational()) return;

            if (!IsProfileSelected())
            {
                StatusTextBlock.Text = Messages.Profile.SelectRequiredStatus;
                UpdateControlButtonState();
                return;
            }

            if (IsWildberriesProfile())
            {
                StartWbMonitoring();
                return;
            }

            if (IsBridgeProfile())
            {
                StartOzonMonitoring();
                return;
            }

            if (!EnsureLicensedOrShowMessage(null))
            {
                return;
            }

            if (!IsCaptureSupported)
            {
                StatusTextBlock.Text = GetString("MainWindow_CaptureNotSupported");
                return;
            }

            if (!_captureService.HasValidCaptureArea())
            {
                // Logs the refusal and warns instead of starting without an area.
                LogMonitorAction("start", "capture", "no-capture-area");
                ShowCaptureAreaWarning();
                return;
            }

            try
            {
            _captureService.StartCapture();
            LogMonitorAction("start", "capture", "started");
            // A successful start clears the not-resumed notice, so a later stop shows the plain
            // stopped text.
            _captureNotResumedNotice = false;
                UpdateTrayStateForCurrentProfile();

                // Clearing the number makes UpdateCaptureStatus show the waiting text while
                // monitoring.
                _currentRecognizedNumber = "";
                StatusTextBlock.Text = GetString("MainWindow_ControlStatus_Waiting");

                _settingsService.Settings.AutoStartCapture = true;
                _settingsService.Save();

                Hide();
            }
            catch (Exception ex)
            {
                // On failure nothing after StartCapture runs: the auto-start setting stays
                // unchanged and the window stays visible with the error text.
                LogMonitorAction("start", "capture", "error");
                Helpers.DiagLog.Error("UI.start-capture", ex);
                StatusTextBlock.Text = FormatString("MainWindow_ErrorStartingCapture", ex.Message);
            }
        }

        public bool OnLaunchedFromWindowsAutostart()
        {
            // Both launch entry points share OnLaunchedAutomatically and differ only in the
            // trigger label; the after-update variant discards its result.
            return OnLaunchedAutomatically("autostart-boot");
        }

        public void OnLaunchedAfterUpdate()
        {
            OnLaunchedAutomatically("autostart-updated");
        }
    }
