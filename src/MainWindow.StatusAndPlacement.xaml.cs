/*
 * Keeps the main window's status area in step with the printer, capture area, label size and
 * capture state, and manages the window's size, placement and return to the foreground. Print
 * results arrive through PrintService_PrintCompleted and are queued onto the UI thread, where they
 * update the status line and may start a fresh printer check. UpdateAllStatuses refreshes every
 * indicator in one call. The printer indicator is filled later from a background query, and that
 * answer is applied only if no newer query was started. Window size limits are worked out in
 * physical pixels from DIP constants and the current scale, both when constraints are set and
 * whenever the window moves, resizes or changes presenter. Tray commands send start and stop
 * requests to the StartWbMonitoring, bridge or screen-capture path according to the selected
 * profile.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;
using System.Management;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.Usage;
using pridevio.Windows;
// Псевдонимы для квалифицированных обращений (Media.Stretch, Imaging.BitmapImage).
using Media = Microsoft.UI.Xaml.Media;
using Imaging = Microsoft.UI.Xaml.Media.Imaging;

namespace pridevio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Handles a finished print job from the print service. UI elements are touched only inside
        /// the callback queued on _ui. If TryEnqueue does not accept the callback, the result is
        /// dropped without any status update.
        /// </summary>
        private void PrintService_PrintCompleted(object? sender, PrintHistoryItem item)
        {
            _ui.TryEnqueue(() =>
            {
                // Every print outcome, failed or successful, counts as operator activity, and it
                // is noted before the branch below is chosen.
                NoteOperatorActivity();
                if (!item.Success)
                {
                    // Ошибка печати: показываем её в строке статуса и уведомлением из трея.
                    string failureStatus = Messages.Print.PrintError(item.Number, item.Error ?? string.Empty);
                    // A failed job shows its message in three places: the status line, a transient
                    // error that is not sticky, and a tray notice. The early return skips both the
                    // printer recheck and the TSPL refresh below.
                    StatusTextBlock.Text = failureStatus;
                    SetTransientStatusError(failureStatus);
                    (Application.Current as App)?.TrayService?.ShowPrintError(failureStatus);
                    return;
                }

                StatusTextBlock.Text = FormatString("MainWindow_ControlStatus_Printed", item.Number);
                // Clears any transient error left by an earlier failed job, so a success replaces
                // the failure message.
                SetTransientStatusError(null);
                // A printer problem recorded earlier is queried again after a successful print.
                // This lets the indicator turn back to a good state without waiting for another
                // trigger.
                if (_printerProblemKey != null)
                {
                    UpdatePrinterStatus();
                }

                // После успешной печати не через драйвер повторно проверяем поддержку TSPL.
                if (item.Success && _settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile) != PrintSpeedMode.Windows)
                {
                    // Started without being awaited, so the handler returns while the support
                    // check is still running.
                    RefreshTsplSupportAsync(false);
                }
            });
        }

        /// <summary>
        /// Height of the Windows taskbar from <paramref name="displayArea"/>'s outer bounds and
        /// work area, in physical pixels. Returns zero for a side-anchored taskbar or when the
        /// bounds show no reserved height.
        /// </summary>
        /// <remarks>
        /// <list type="bullet">
        /// <item><description>Bottom-anchored taskbar: OuterBounds.Height &gt; WorkArea.Height and WorkArea.Y equals OuterBounds.Y.</description></item>
        /// <item><description>Top-anchored taskbar: OuterBounds.Height &gt; WorkArea.Height and WorkArea.Y has been pushed down past OuterBounds.Y — the offset is the taskbar's height.</description></item>
        /// <item><description>Side-anchored taskbar (left or right): OuterBounds.Width &gt; WorkArea.Width — no height is reserved.</description></item>
        /// </list>
        /// Falls back to 40 px (Win10) / 48 px (Win11) when DisplayArea cannot be queried.
        /// </remarks>
        private int GetTaskbarHeight(Microsoft.UI.Windowing.DisplayArea displayArea)
        {
            // The first matching branch wins. Example: an outer height of 1080 and a work area of
            // 1040 at the same Y give 40. A 1080-high screen whose work area starts at Y 48 gives
            // 48. If no branch matches, taskbarHeight stays zero. The fixed values below are used
            // only when reading the display area throws.
            try
            {
                RectInt32 outerBounds = displayArea.OuterBounds;
                RectInt32 workArea = displayArea.WorkArea;

                int taskbarHeight = 0;
                if (outerBounds.Height > workArea.Height && workArea.Y == outerBounds.Y)
                {
                    // Стандартный случай: панель задач снизу, workArea начинается там же,
                    // где outerBounds.
                    taskbarHeight = outerBounds.Height - workArea.Height;
                }
                else if (outerBounds.Height > workArea.Height && workArea.Y > outerBounds.Y)
                {
                    // Панель задач сверху — workArea сдвинута вниз.
                    taskbarHeight = workArea.Y - outerBounds.Y;
                }
                else if (outerBounds.Width > workArea.Width)
                {
                    // Вертикальная панель (слева или справа) — по высоте ничего не занимает.
                    taskbarHeight = 0;
                }

                // Math.Max ensures a negative difference is never returned.
                return Math.Max(taskbarHeight, 0);
            }
            catch (Exception)
            {
                // DisplayArea не всегда доступен (например когда окно ещё не отрисовано).
                // Фолбэк ниже — типичная высота панели задач.
            }

            if (Environment.OSVersion.Version.Build < 22000) // Win10
            {
                return 40; // классический таскбар 40px
            }
            else // Win11
            {
                return 48; // Win11 таскбар 48px
            }
        }

        /// <summary>
        /// Delegates entirely to UpdateAllStatuses; there is no refresh that touches only the
        /// icons.
        /// </summary>
        private void UpdateStatusIcons()
        {
            // Обновляем все статусы одновременно
            UpdateAllStatuses();
        }

        /// <summary>
        /// The printer step only starts a background query and returns before its answer arrives,
        /// so the later steps do not wait for it. UpdateCaptureStatus runs last and may overwrite
        /// StatusTextBlock.
        /// </summary>
        private void UpdateAllStatuses()
        {
            UpdateCaptureAreaStatus();
            UpdatePrinterStatus();
            UpdatePrintSpeedModeStatus();
            UpdateLabelSizeStatus();
            UpdateCaptureStatus();
        }

        /// <summary>
        /// Uses the Nearest fallback, so a window lying across or between monitors still gets a
        /// display area.
        /// </summary>
        private void CheckScreenResolution()
        {
            var windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);

            if (displayArea != null)
            {
                RectInt32 workArea = displayArea.WorkArea;
                if (workArea.Width > 3840 || workArea.Height > 2160)
                {
                    // Разрешение выше 4K только распознаётся, отдельной реакции нет.
                }
            }
        }

        /// <summary>
        /// Subscribes to window activation and AppWindow.Changed only when both the AppWindow and a
        /// display area can be obtained; otherwise nothing is hooked. Both handlers are lambdas, so
        /// they cannot be removed later, and each further call adds another pair.
        /// </summary>
        private void SetupWindowSizeMonitoring()
        {
            try
            {
                AppWindow appWindow = GetAppWindow();
                if (appWindow == null) return;

                // Получаем display area для текущего окна
                var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
                if (displayArea == null) return;

                // Подписываемся на активацию окна
                Activated += (s, e) =>
                {
                    UpdateWindowSizeIfNeeded();
                    UpdateContentScaling();
                };

                // Подписываемся на изменения окна
                appWindow.Changed += (s, e) =>
                {
                    // Only position, presenter or size changes get through; every other kind of
                    // change is ignored.
                    if (e.DidPositionChange || e.DidPresenterChange || e.DidSizeChange)
                    {
                        // Clamping runs before the bounds are saved. If it resizes the window,
                        // that resize raises Changed again and passes through this handler a
                        // second time.
                        UpdateWindowSizeIfNeeded(e.DidPresenterChange);
                        UpdateContentScaling();

                        // Сохраняем координаты и размер окна каждый раз,
                        // когда меняется его размер или позиция.
                        if (e.DidSizeChange || e.DidPositionChange)
                        {
                            // A change that reports only a presenter switch re-clamps the window
                            // but does not save bounds.
                            SaveWindowBounds();
                        }
                    }
                };
            }
            catch (Exception)
            {
                // Ошибка настройки мониторинга размера окна. Окно остаётся в состоянии,
                // заданном во время инициализации.
            }
        }

        /// <summary>
        /// Sets the preferred minimum and maximum sizes on an OverlappedPresenter, so the system
        /// keeps the window within them while the user drags. Any other presenter type gets no
        /// limits.
        /// </summary>
        private void ConfigureWindowSizeConstraints()
        {
            try
            {
                AppWindow appWindow = GetAppWindow();
                if (appWindow == null) return;

                // Проверяем, является ли presenter OverlappedPresenter
                if (appWindow.Presenter is OverlappedPresenter presenter)
                {
                    // Задаём ограничения размера окна с учётом масштаба экрана
                    double scale;
                    double? rasterizationScale = Content?.XamlRoot?.RasterizationScale;
                    // RasterizationScale is the XAML root's physical pixels per DIP. Before the
                    // content has a XamlRoot, the scale comes from DpiHelper instead.
                    scale = rasterizationScale ?? DpiHelper.GetWindowDpiScale(this);
                    double contentWidthDip = ClientWidthEpx(appWindow, appWindow.Size.Width, scale);
                    // The minimum height depends on the width. When the client area is at least
                    // 720 DIP wide, MinHeightWideEpx applies; a narrower window needs 720 DIP of
                    // height. Example: a narrow window at scale 1.5 needs at least 720 × 1.5 =
                    // 1080 px.
                    double layoutMinHeightDip = contentWidthDip >= 720d
                        ? MinHeightWideEpx
                        : 720d;

                    // Widths are converted through OuterWidthPx with the AppWindow. Heights are
                    // the DIP value times the scale, rounded to whole pixels.
                    presenter.PreferredMinimumWidth = OuterWidthPx(appWindow, MinWidthEpx, scale);
                    presenter.PreferredMinimumHeight = (int)Math.Round(layoutMinHeightDip * scale);
                    presenter.PreferredMaximumWidth = OuterWidthPx(appWindow, MaxWidthEpx, scale);
                    presenter.PreferredMaximumHeight = (int)Math.Round(MaxHeightEpx * scale);
                }
            }
            catch (Exception)
            {
                // Проблема с ограничениями размера окна — ограничения пересчитаются при
                // следующей настройке.
            }
        }

        /// <summary>
        /// Brings the current size inside the limits from ClampSizeToLimits. It resizes only when
        /// the clamped size differs, so a plain move does not call Resize or raise another Changed
        /// event.
        /// </summary>
        private void UpdateWindowSizeIfNeeded(bool presenterChanged = false)
        {
            try
            {
                AppWindow appWindow = GetAppWindow();
                if (appWindow == null) return;

                // Получаем информацию о дисплее
                var displayArea = DisplayArea.GetFromWindowId(
                    appWindow.Id,
                    DisplayAreaFallback.Nearest);

                if (displayArea == null) return;

                // Получаем текущие размеры окна
                var currentSize = appWindow.Size;
                var workArea = displayArea.WorkArea;

                var targetSize = ClampSizeToLimits(appWindow, currentSize, workArea);

                // Меняем размер только если он вышел за пределы ограничений.
                if (targetSize.Width != currentSize.Width ||
                    targetSize.Height != currentSize.Height)
                {
                    appWindow.Resize(targetSize);
                }
            }
            catch (Exception)
            {
                // Ошибка обновления размера окна. Сохраняются прежние размеры.
            }
        }

        private void UpdateContentScaling()
        {
            try
            {
                if (MainGrid == null) return;
                double currentWidth = MainGrid.ActualWidth;
                double currentHeight = MainGrid.ActualHeight;
                if (currentWidth <= 0)
                    return;
            }
            catch (Exception)
            {
                // Пропускаем обновление для этого события.
            }
        }

        /// <summary>
        /// Uses the same scale and minimum-height rule as ConfigureWindowSizeConstraints, and also
        /// limits the size to the work area. The maximum height is the smaller of MaxHeightEpx and
        /// the work-area height in DIP. Example: at scale 1.25 a 1000 px work area is 800 DIP, so
        /// if MaxHeightEpx is larger the cap is Round(800 × 1.25) = 1000 px.
        /// </summary>
        private SizeInt32 ClampSizeToLimits(AppWindow appWindow, SizeInt32 currentSize, RectInt32 workArea)
        {
            double scale;
            double? rasterizationScale = Content?.XamlRoot?.RasterizationScale;
            scale = rasterizationScale ?? DpiHelper.GetWindowDpiScale(this);
            double contentWidthDip = ClientWidthEpx(appWindow, currentSize.Width, scale);
            double layoutMinHeightDip = contentWidthDip >= 720d
                ? MinHeightWideEpx
                : 720d;

            int scaledMinWidth = OuterWidthPx(appWindow, MinWidthEpx, scale);
            int scaledMinHeight = (int)Math.Round(layoutMinHeightDip * scale);
            int scaledMaxWidth = OuterWidthPx(appWindow, MaxWidthEpx, scale);
            int scaledMaxHeight = (int)Math.Round(Math.Min(MaxHeightEpx, workArea.Height / scale) * scale);

            // The minimum width is also capped by the work-area width. On a narrow screen the
            // window may then be narrower than MinWidthEpx instead of running off the screen.
            // Example: with a 1200 px minimum and a 1024 px work area, the width is clamped into
            // [1024, 1024] and becomes 1024.
            int width = Math.Clamp(currentSize.Width, Math.Min(scaledMinWidth, workArea.Width), Math.Min(scaledMaxWidth, workArea.Width));
            // The minimum height is capped the same way, so a minimum above the work-area cap
            // is brought down to that cap.
            int height = Math.Clamp(currentSize.Height, Math.Min(scaledMinHeight, Math.Min(scaledMaxHeight, workArea.Height)), Math.Min(scaledMaxHeight, workArea.Height));

            return new SizeInt32(width, height);
        }

        /// <summary>
        /// Example: a work area at (0,0) of 1920×1040 and a target of 1200×800 give X = 360 and Y =
        /// 120. A target larger than the work area gives a negative offset, so the window sticks
        /// out on both sides. Integer division drops the odd pixel.
        /// </summary>
        private void CenterWindowWithinWorkArea(AppWindow appWindow, RectInt32 workArea, SizeInt32 targetSize)
        {
            int centeredX = workArea.X + (workArea.Width - targetSize.Width) / 2;
            int centeredY = workArea.Y + (workArea.Height - targetSize.Height) / 2;
            appWindow.MoveAndResize(new RectInt32(centeredX, centeredY, targetSize.Width, targetSize.Height));
        }

        /// <summary>
        /// An area counts as selected only when both sides are positive. A zero-sized or default
        /// rectangle shows the pending state and disables the preview button.
        /// </summary>
        private void UpdateCaptureAreaStatus()
        {
            var captureArea = _captureService.Settings.CaptureArea;
            bool isSelected = captureArea.Width > 0 && captureArea.Height > 0;

            CaptureAreaStatusIcon.Glyph = isSelected ? "\uE73E" : "\uE738"; // CheckMark или Circle
            CaptureAreaStatusIcon.Foreground = isSelected
                ? (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PendingBrush"];

            // Apply colors to status text
            CaptureAreaStatusText.Text = isSelected ? GetString("MainWindow_CaptureAreaStatus_Selected") : GetString("MainWindow_CaptureAreaStatus_NotSelected");
            CaptureAreaStatusText.Foreground = isSelected
                ? (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PendingBrush"];

            // Update Select Area button text
            SelectAreaButtonTextBlock.Text = isSelected ? GetString("MainWindow_ChangeAreaButtonText") : GetString("MainWindow_SelectAreaButtonText");
            // Имя кнопки для экранного диктора следует за её текстом.
            AutomationProperties.SetName(SelectAreaButton, SelectAreaButtonTextBlock.Text);

            // Update Select Area button icon
            SelectAreaButtonIcon.Glyph = isSelected ? "\uE70F" : "\uE7B3"; // Edit или Add
            // The accent style marks the button while no area is set; the plain style is used once
            // an area exists.
            SelectAreaButton.Style = isSelected
                ? (Style)Microsoft.UI.Xaml.Application.Current.Resources["ModernButtonStyle"]
                : (Style)Microsoft.UI.Xaml.Application.Current.Resources["ModernAccentButtonStyle"];

            // Обновляем состояние кнопки предпросмотра области
            PreviewCaptureButton.IsEnabled = isSelected;
        }

        /// <summary>
        /// An empty printer name resets the indicator at once. For a named printer a background
        /// query is started, and the indicator keeps its previous look until ApplyPrinterStatus
        /// runs.
        /// </summary>
        private void UpdatePrinterStatus()
        {
            string printerName = _printService.Settings.PrinterName;

            if (string.IsNullOrEmpty(printerName))
            {
                PrinterStatusIcon.Glyph = "\uE738"; // Circle
                PrinterStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PendingBrush"];
                PrinterStatusText.Text = GetString("MainWindow_PrinterStatus_NotSelected");
                PrinterStatusText.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PendingBrush"];
                // With no printer selected, NotePrinterState receives null for both the key and
                // the printer.
                NotePrinterState(null, null);
            }
            else
            {
                // A problem recorded for a different printer does not apply to the newly named
                // one, so it is cleared before the new query starts.
                if (_printerProblemKey != null &&
                    !string.Equals(_printerProblemPrinter, printerName, System.StringComparison.Ordinal))
                {
                    NotePrinterState(null, null);
                }

                // Статус принтера запрашиваем в фоне; номер версии отсекает устаревшие ответы.
                int statusVersion = Interlocked.Increment(ref _printerStatusVersion);
                // Task.Run keeps the WMI and spooler calls off the UI thread. The continuation
                // runs on the thread pool and passes the result back through _ui. A faulted or
                // cancelled task is ignored, so the indicator stays as it was. Example: two quick
                // calls take versions 5 and 6; if the query for 5 finishes last, 5 no longer
                // equals the stored 6 and its answer is dropped.
                Task.Run(() => GetPrinterStatusInfo(printerName)).ContinueWith(task =>
                {
                    // Если после запуска запроса в фоне изменилось имя принтера, ответ устарел.
                    // Применять его нельзя: он перетер бы статус уже выбранного принтера.
                    if (task.Status == TaskStatus.RanToCompletion &&
                        statusVersion == Volatile.Read(ref _printerStatusVersion))
                    {
                        (string statusKey, bool isReady) = task.Result;
                        _ui?.TryEnqueue(() => ApplyPrinterStatus(statusKey, isReady, printerName));
                    }
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Ready states get the checkmark glyph and brush; every other state gets the warning glyph
        /// and brush. The key and the printer name are then passed to NotePrinterState.
        /// </summary>
        private void ApplyPrinterStatus(string statusKey, bool isReady, string printerName)
        {
            PrinterStatusIcon.Glyph = isReady ? "\uE73E" : "\uE7BA";
            PrinterStatusIcon.Foreground = isReady
                ? (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AppWarningBrush"];
            PrinterStatusText.Text = GetString(statusKey);
            PrinterStatusText.Foreground = isReady
                ? (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AppWarningBrush"];

            NotePrinterState(statusKey, printerName);
        }

        /// <summary>
        /// Вычисляет состояние принтера для строки статуса: сначала по данным WMI,
        /// затем по очереди печати спулера.
        /// </summary>
        private static (string statusKey, bool isReady) GetPrinterStatusInfo(string printerName)
        {
            const string WorkOfflineKey = "MainWindow_PrinterStatus_Offline";
            const string ReadyKey = "MainWindow_PrinterStatus_Ready";
            try
            {
                // A printer missing from the installed list is reported as not found before any
                // WMI or spooler query runs. The name comparison ignores case.
                if (!System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Any(p =>
                        p.Equals(printerName, StringComparison.OrdinalIgnoreCase)))
                {
                    return ("MainWindow_PrinterStatus_NotFound", false);
                }

                // WorkOffline и PrinterStatus Windows знает без обращения к самому принтеру.
                var (workOffline, portName) = GetPrinterWmiInfo(printerName);
                // This check comes before the offline flag, so a remote-session port is reported
                // as ready even when WMI marks it offline.
                if (IsTerminalServicesPort(portName))
                {
                    // Порт удалённого сеанса (TS001 и т.п.): принтер проброшен через
                    // Remote Desktop.
                    return ("MainWindow_PrinterStatus_Remote", true);
                }
                else if (workOffline)
                {
                    return (WorkOfflineKey, false);
                }

                // The spooler checks run in a fixed order, and the first match decides: offline or
                // unavailable, then error, open door or jam, then out of paper, then paused or
                // needing the user, then busy or printing. A busy printer still counts as ready.
                try
                {
                    using (var localPrintServer = new LocalPrintServer())
                    using (var queue = localPrintServer.GetPrintQueue(printerName))
                    {
                        queue.Refresh();

                        if (queue.IsOffline || queue.IsNotAvailable)
                        {
                            return (WorkOfflineKey, false);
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

                        return (ReadyKey, true);
                    }
                }
                catch
                {
                    // If the queue cannot be opened or refreshed, the printer is still known to be
                    // installed. It is therefore shown as selected and treated as ready.
                    return ("MainWindow_PrinterStatus_Selected", true);
                }
            }
            catch
            {
                // Any earlier failure, including one while listing installed printers, gives the
                // unknown state and counts as not ready.
                return ("MainWindow_PrinterStatus_Unknown", false);
            }
        }

        /// <summary>
        /// Returns whether WMI marks the printer offline, together with its port name. No matching
        /// row, or any failure, gives (false, null), so the caller goes on to the spooler checks.
        /// </summary>
        private static (bool WorkOffline, string? PortName) GetPrinterWmiInfo(string printerName)
        {
            try
            {
                // Backslashes are doubled and single quotes escaped so the name fits inside the
                // quoted WQL string. Example: \\srv\label becomes \\\\srv\\label.
                string escapedName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT WorkOffline, PrinterStatus, PortName FROM Win32_Printer WHERE Name = '{escapedName}'");
                // Only the first returned row is examined, because every path inside the loop
                // returns.
                foreach (ManagementObject printer in searcher.Get().Cast<ManagementObject>())
                {
                    string? portName = printer["PortName"]?.ToString();

                    // WorkOffline is checked before PrinterStatus. A value whose boxed type is not
                    // bool, or not ushort for the status, counts as not offline.
                    if (printer["WorkOffline"] is bool workOffline && workOffline)
                    {
                        return (true, portName);
                    }

                    // PrinterStatus 6 (остановлен) и 7 (offline) считаем признаком отсутствия связи.
                    if (printer["PrinterStatus"] is ushort printerStatus &&
                        (printerStatus == 6 || printerStatus == 7))
                    {
                        return (true, portName);
                    }

                    // The port name is returned even when neither flag is set, so the remote-port
                    // check still works for a printer that is online.
                    return (false, portName);
                }
            }
            catch
            {
            }

            return (false, null);
        }

        /// <summary>
        /// Matches "TS" followed by a digit, ignoring case. "TS001" and "ts1" match; "TS" and
        /// "TSA1" do not. The length check keeps index 2 in range.
        /// </summary>
        private static bool IsTerminalServicesPort(string? portName) =>
            !string.IsNullOrEmpty(portName) &&
            portName.StartsWith("TS", StringComparison.OrdinalIgnoreCase) &&
            portName!.Length >= 3 &&
            char.IsDigit(portName![2]);

        /// <summary>
        /// Both dimensions must be positive. Only the icon changes here; unlike the capture-area
        /// and printer indicators, no status text is updated.
        /// </summary>
        private void UpdateLabelSizeStatus()
        {
            bool isSelected = _printService.Settings.LabelWidthMm > 0 && _printService.Settings.LabelHeightMm > 0;

            LabelSizeStatusIcon.Glyph = isSelected ? "\uE73E" : "\uE738"; // CheckMark или Circle
            LabelSizeStatusIcon.Foreground = isSelected
                ? (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["CheckmarkBrush"]
                : (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PendingBrush"];
        }

        /// <summary>
        /// Sets the capture icon, the Start/Stop button and the status line from the profile,
        /// license and capture state. With no profile selected it disables the button and shows the
        /// profile prompt, returning before the license is checked.
        /// </summary>
        private void UpdateCaptureStatus()
        {
            if (!IsProfileSelected())
            {
                CaptureStatusIcon.Glyph = "\uE7BA"; // Warning
                CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AppWarningBrush"];
                StartStopButton.IsEnabled = false;
                StatusTextBlock.Text = Messages.Profile.SelectRequiredStatus;
                return;
            }

            // For this profile nothing here is changed, so the icon, button and text stay as they
            // were last set.
            if (_settingsService?.Settings.SelectedProfile == ProfileType.Wildberries)
            {
                return;
            }

            // The bridge path sets only the icon; the button state and status text are left
            // untouched.
            if (IsBridgeProfile())
            {
                bool bridgeMonitoring = _ozonMonitorService?.IsMonitoring ?? false;
                // Профиль готов, когда у моста есть свежая активная сессия приёмки или полки.
                bool bridgePvzReady = (_ozonMonitorService?.HasFreshActiveReceivingSession ?? false)
                                   || (_ozonMonitorService?.HasFreshActiveShelfSession ?? false);
                bool bridgeReady = _ozonMonitorService?.HasFreshBrowserSession ?? false;

                // Unavailability outranks every other state. Even running monitoring with an
                // active session shows a warning when the bridge is unavailable or monitoring
                // cannot start.
                if (!(_ozonMonitorService?.IsBridgeAvailable ?? false) ||
                    !(_ozonMonitorService?.CanStartMonitoring ?? false))
                {
                    CaptureStatusIcon.Glyph = "\uE7BA"; // Warning — мост недоступен или мониторинг нельзя запустить
                    CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AppWarningBrush"];
                    return;
                }

                // Example: monitoring that is running with a fresh receiving session shows the
                // checkmark. Monitoring with only a fresh browser session falls through to the
                // pending circle below.
                if (bridgeMonitoring && bridgePvzReady)
                {
                    CaptureStatusIcon.Glyph = "\uE73E"; // CheckMark — мониторинг идёт и сессия активна
                    CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["CheckmarkBrush"];
                    return;
                }

                if (bridgePvzReady || bridgeMonitoring || bridgeReady)
                {
                    CaptureStatusIcon.Glyph = "\uE738"; // Circle — ждать страницу или мост
                    CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PendingBrush"];
                    return;
                }

                CaptureStatusIcon.Glyph = "\uE7BA"; // Warning — активной сессии нет
                CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AppWarningBrush"];
                return;
            }

            // On the screen-capture path, isCapturing is false whenever capture is not supported,
            // whatever the service reports.
            bool isCapturing = IsCaptureSupported && _captureService.IsCapturing;
            bool hasArea = _captureService.HasValidCaptureArea();
            // canStart needs an area, a printer name and a positive label size, and it only
            // chooses between the pending and warning icons. The Start/Stop button below needs
            // only the license, an area or running capture, and no operation lock. It can
            // therefore be enabled while the icon still shows a warning.
            bool canStart = hasArea && !string.IsNullOrEmpty(_printService.Settings.PrinterName) &&
                            _printService.Settings.LabelWidthMm > 0 && _printService.Settings.LabelHeightMm > 0;

            // Апдейт иконок статусов
            if (!IsCaptureSupported)
            {
                CaptureStatusIcon.Glyph = "\uE7BA"; // Warning - capture not supported
                CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AppWarningBrush"];
            }
            else if (isCapturing)
            {
                CaptureStatusIcon.Glyph = "\uE73E"; // CheckMark
                CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["CheckmarkBrush"];
            }
            else if (canStart)
            {
                CaptureStatusIcon.Glyph = "\uE738"; // Circle
                CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PendingBrush"];
            }
            else
            {
                CaptureStatusIcon.Glyph = "\uE7BA"; // Warning
                CaptureStatusIcon.Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AppWarningBrush"];
            }

            // Enable Start/Stop button
            StartStopButton.IsEnabled = _isLicensed && (isCapturing || hasArea) && !IsOperationLocked;

            // Апдейт статуса
            if (!_isLicensed)
            {
                // The license is checked first, so an unlicensed user sees the license prompt even
                // when capture is not supported.
                StatusTextBlock.Text = GetString("MainWindow_StatusRequiresLicense");
            }
            else if (!IsCaptureSupported)
            {
                StatusTextBlock.Text = GetString("MainWindow_CaptureNotSupported");
            }
            else if (isCapturing)
            {
                // Если сканирование активно, показываем информацию
                if (string.IsNullOrEmpty(_currentRecognizedNumber))
                {
                    // The waiting text appears only until a number is recognised. After that, the
                    // status line keeps the last recognition or print message.
                    StatusTextBlock.Text = GetString("MainWindow_ControlStatus_Waiting");
                }
                // Иначе статус остаётся как есть (показывает результат распознавания или ошибку печати)
            }
            else
            {
                // When capture is stopped, a pending not-resumed notice takes the place of the
                // plain stopped text.
                StatusTextBlock.Text = _captureNotResumedNotice ? GetCaptureNotResumedText() : GetString("MainWindow_StatusStopped");
            }
        }

        /// <summary>
        /// Hides the main window, opens the selection window and brings the main window back when
        /// the selection window closes. The button stays disabled for the whole sequence and is
        /// enabled again in finally.
        /// </summary>
        private async void SelectAreaButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage())
                return;

            SelectAreaButton.IsEnabled = false;

            try
            {
                Hide();
                await Task.Delay(150);

                var selectionWindow = new ScreenSelectionWindow();
                // The area is compared before and after SetCaptureArea, so usage is noted only on
                // a real change. Settings are saved and statuses refreshed every time a selection
                // completes.
                selectionWindow.SelectionComplete += (_, rect) =>
                {
                    // Использование отмечаем только при реальной смене области.
                    var before = _captureService.Settings.CaptureArea;
                    _captureService.SetCaptureArea(rect);
                    if (_captureService.Settings.CaptureArea != before)
                    {
                        UsageTouched.Note(_settingsService.Settings, UsageRegistry.CaptureArea);
                    }
                    _captureService.SaveCaptureAreaSettings();
                    UpdateAllStatuses();
                };
                // The main window comes back on Closed whether or not a selection was made.
                selectionWindow.Closed += (_, __) =>
                {
                    try
                    {
                        Show();
                        Activate();
                    }
                    catch (Exception)
                    {
                        // Не удалось вернуть окно. Пользователь может вызвать его из трея.
                    }
                };
                selectionWindow.Activate();

                // This delay keeps the button disabled a little longer after the selection window
                // opens. The method does not wait for the selection itself to finish.
                await Task.Delay(Constants.Delays.WindowEscapeCheck);
            }
            catch
            {
                // On failure the main window is shown again before the exception is rethrown, so
                // it is not left hidden. The rethrow leaves the async void method and is raised on
                // the dispatcher.
                try
                {
                    Show();
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                SelectAreaButton.IsEnabled = true;
            }
        }

#if OLDER_REPEAT // older copy; the preview in use is in MainWindow.PreviewAndShelfReminder.xaml.cs (README)
        /// <summary>
        /// Shows what the capture area sees. Capture is paused for the preview and resumed in
        /// finally, through the bridge path or screen capture depending on the profile at that
        /// moment.
        /// </summary>
        private async void PreviewCaptureButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage())
                return;

            // With no valid area the method returns before touching capture, so there is nothing
            // to resume.
            if (!_captureService.HasValidCaptureArea())
            {
                await ShowMessageDialog(GetString("MainWindow_ErrorTitle"),
                                       GetString("MainWindow_PreviewCapture_NoArea"));
                return;
            }

            PreviewCaptureButton.IsEnabled = false;

            // Пауза сканирования
            bool wasCapturing = _captureService.IsCapturing;
            // wasCapturing comes from the capture service only. It decides whether capture resumes
            // in finally, even when the preview throws.
            if (wasCapturing)
            {
                _captureService.StopCapture();
            }

            try
            {
                // Захват только области сканирования
                var captureArea = _captureService.Settings.CaptureArea;

                // A positive area opens a separate PreviewWindow, and the method does not wait for
                // it, so capture resumes while the preview is still open.
                if (captureArea.Width > 0 && captureArea.Height > 0)
                {
                    // Создаём окно предпросмотра
                    var previewWindow = new PreviewWindow(captureArea);
                    previewWindow.Activate();
                }
                else
                {
                    // Захват главного дисплея если область не выбрана
                    using Bitmap fullScreenCapture = _captureService.CaptureMainDisplayDirect();

                    // The full-display image is converted and shown in a dialog capped at 800 by
                    // 600. A null capture shows an error message instead.
                    if (fullScreenCapture != null)
                    {
                        // Конвертируем bitmap в ImageSource и показываем превью
                        var imageSource = await ConvertToBitmapImageAsync(fullScreenCapture);

                        // Показываем диалог с превью полного экрана
                        var dialog = new ContentDialog
                        {
                            Title = GetString("MainWindow_PreviewCaptureTitle"),
                            Content = new ScrollViewer
                            {
                                Content = new Microsoft.UI.Xaml.Controls.Image
                                {
                                    Source = imageSource,
                                    Stretch = Media.Stretch.Uniform,
                                    MaxHeight = 600,
                                    MaxWidth = 800
                                }
                            },
                            CloseButtonText = GetString("Common_Exit"),
                            XamlRoot = Content.XamlRoot
                        };

                        await dialog.ShowAsync();
                    }
                    else
                    {
                        await ShowMessageDialog(GetString("MainWindow_PreviewErrorTitle"),
                                                GetString("MainWindow_PreviewCaptureFailed"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Ошибка предпросмотра захвата области.
                await ShowResetConfirmationAsync(
                    GetString("MainWindow_PreviewErrorTitle"),
                    FallbackString("MainWindow_PreviewError", "Ошибка предпросмотра захвата: {0}", ex.Message));
            }
            finally
            {
                PreviewCaptureButton.IsEnabled = true;

                // Возобновляем сканирование, если было запущено
                if (wasCapturing)
                {
                    // The profile is checked at this point, not at the moment capture was paused.
                    if (IsBridgeProfile())
                    {
                        StartOzonMonitoring();
                    }
                    else
                    {
                        StartCapture();
                    }
                }
            }
        }
#endif

        /// <summary>
        /// Асинхронно конвертирует Bitmap в BitmapImage для WinUI
        /// </summary>
        /// <param name="bitmap">Bitmap для конвертации</param>
        /// <returns>BitmapImage готовый для отображения в WinUI</returns>
        private static async Task<BitmapImage> ConvertToBitmapImageAsync(Bitmap bitmap)
        {
            // Encodes the bitmap as JPEG at quality 85 into memory, then loads the result into a
            // BitmapImage. Any failure, including a missing JPEG encoder, returns null. The
            // MemoryStream is disposed when the method returns.
            try
            {
                using var ms = new MemoryStream();

                // if save to jpeg:
                var encoderParameters = new EncoderParameters(1);
                encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
#pragma warning disable CA1416 // Проверка совместимости платформ
                var jpegEncoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
#pragma warning restore CA1416 // Проверка совместимости платформ
                bitmap.Save(ms, jpegEncoder!, encoderParameters);

                // Save leaves the stream position at the end, and SetSourceAsync reads from the
                // current position, so the stream is rewound first.
                ms.Position = 0;

                var stream = ms.AsRandomAccessStream();

                var bitmapImage = new Imaging.BitmapImage();
                await bitmapImage.SetSourceAsync(stream);

                return bitmapImage;
            }
            catch (Exception)
            {
                // Ошибка конвертации Bitmap в WinUI BitmapImage.
                return null;
            }
        }

        // Методы для обработки событий от трея

        /// <summary>
        /// Запускает мониторинг номеров из области экрана по команде из трея
        /// </summary>
        public void StartCaptureFromTray()
        {
            // Starting needs LicenseLossWait to allow work and a profile to be selected. Either
            // failure returns silently, without a message.
            if (!LicenseLossWait.CanStartWork(_isLicensed, _licenseGateActive))
                return;
            if (!IsProfileSelected()) return;

            // Any print pause is reset before starting, with "tray" as the trigger name.
            ResetPrintPause("tray");
            // Routing goes to StartWbMonitoring first, then bridge profiles, then screen capture.
            // Exactly one start method runs, always wrapped by RunWithTrigger.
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

        /// <summary>
        /// Останавливает мониторинг номеров по команде из трея
        /// </summary>
        public void StopCaptureFromTray()
        {
            // Stopping checks only _isLicensed and not the license gate that CanStartWork
            // receives, so the gate does not block a stop from the tray.
            if (!_isLicensed) return;
            if (!IsProfileSelected()) return;

            ResetPrintPause("tray");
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
        /// Показывает окно программы из трея
        /// </summary>
        public void ShowFromTray()
        {
            // Uses the same path as any other request to bring the window forward.
            BringToForeground();
        }

        /// <summary>
        /// Public method to bring MainWindow to foreground
        /// </summary>
        public void BringToForeground()
        {
            // Shows, restores and raises the window through Win32 calls, because Windows limits
            // which process may set the foreground window. Any exception falls back to
            // AppWindow.Show and Activate.
            try
            {
                var windowHandle = WindowNative.GetWindowHandle(this);
                // A zero handle means there is no native window yet, and nothing is done.
                if (windowHandle == IntPtr.Zero) return;

                AppWindow?.Show();

                // SW_RESTORE (9) нужен только для свёрнутого окна; иначе достаточно SW_SHOW (5).
                if (IsIconic(windowHandle))
                    ShowWindowWin32(windowHandle, 9); // SW_RESTORE — развернуть свёрнутое.
                else
                    ShowWindowWin32(windowHandle, 5); // SW_SHOW — показать.

                // Имитируем нажатие Alt для обхода ограничений Windows на установку foreground.
                SimulateAltKeyPress();

                // Устанавливаем этот поток как foreground, используя AttachThreadInput для обхода.
                var foregroundWindow = GetForegroundWindow();
                // If the foreground window handle is not valid, for example when there is no
                // foreground window, the thread id is zero.
                uint foregroundThread = GetWindowThreadProcessId(foregroundWindow, out _);
                uint currentThread = GetCurrentThreadId();

                bool attachResult = false;
                // Input is attached only when the foreground window belongs to another thread.
                // Attaching to the current thread or to thread zero is skipped.
                if (foregroundThread != currentThread && foregroundThread != 0)
                {
                    attachResult = AttachThreadInput(currentThread, foregroundThread, true);
                }

                // The finally block detaches only after a successful attach, so the input queues
                // are not left joined even if a later call throws.
                try
                {
                    // Временно делаем окно topmost, чтобы другие окна его не перекрыли.
                    // 0x0040 = SWP_SHOWWINDOW.
                    SetWindowPos(windowHandle, HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | 0x0040);

                    // The calls run in this order: raise to top, set foreground, set active, set
                    // focus, then the XAML Activate and SwitchToThisWindow. Their return values
                    // are ignored.
                    BringWindowToTop(windowHandle);
                    SetForegroundWindow(windowHandle);
                    SetActiveWindow(windowHandle);
                    SetFocus(windowHandle);

                    Activate();
                    SwitchToThisWindow(windowHandle, true);

                    // Через 500ms в UI-потоке возвращаем окно на обычный Z-порядок,
                    // чтобы оно не оставалось topmost навсегда.
                    _ = Task.Delay(500).ContinueWith(_ =>
                        DispatcherQueue?.TryEnqueue(() =>
                        {
                            // The handle is read again inside the callback. If there is no handle
                            // by then, the topmost flag stays as it was set, and errors are
                            // ignored.
                            try
                            {
                                nint hwnd = WindowNative.GetWindowHandle(this);
                                if (hwnd != IntPtr.Zero)
                                    SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                                        SWP_NOMOVE | SWP_NOSIZE);
                            }
                            catch { }
                        }));
                }
                finally
                {
                    // attachResult is false when no attach was attempted, so this undoes only an
                    // attach made above.
                    if (attachResult)
                    {
                        AttachThreadInput(currentThread, foregroundThread, false);
                    }
                }
            }
            catch (Exception)
            {
                // Fallback: пробуем стандартный метод
                try
                {
                    // The fallback uses only the managed show and activate calls, and their
                    // failures are ignored as well.
                    AppWindow?.Show();
                    Activate();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Имитирует нажатие и отпускание клавиши Alt для обхода ограничений Windows
        /// </summary>
        private static void SimulateAltKeyPress()
        {
            // Sends an Alt key-down and key-up in one SendInput call; the second entry carries the
            // key-up flag. The structure size comes from Marshal.SizeOf, so it matches the
            // declared INPUT layout. Failures, including a missing entry point, are ignored.
            try
            {
                var inputs = new INPUT[2];

                // Key down
                inputs[0].type = INPUT_KEYBOARD;
                inputs[0].ki.wVk = VK_MENU;

                // Key up
                inputs[1].type = INPUT_KEYBOARD;
                inputs[1].ki.wVk = VK_MENU;
                inputs[1].ki.dwFlags = KEYEVENTF_KEYUP;

                SendInput(2, inputs, Marshal.SizeOf<INPUT>());
            }
            catch
            {

            }
        }
    }
}
