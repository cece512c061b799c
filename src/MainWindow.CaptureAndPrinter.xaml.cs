/*
 * Drives the main window's capture and print controls: starting and stopping capture, silent
 * resume after automatic launches, the license gate, and the printer, print mode, label size and
 * orientation selectors. Every user action passes through guards: profile selected, license check,
 * capture support and capture area. Only then does it touch the capture or print service and
 * persist the change through the settings service. Selection handlers skip work while
 * `_isInitializing` or a per-combo loading flag is set, so filling or syncing a combo in code is
 * never recorded as a user change. Printer, size or print mode changes end with
 * `RefreshTsplSupportAsync`, which re-probes the printer and redraws the print mode status line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppLifecycle;
using pridevio.Models;
using pridevio.Services;
using pridevio.Helpers;
using pridevio.Services.Usage;


namespace pridevio
{
    public sealed partial class MainWindow : Window
    {
        public async System.Threading.Tasks.Task ShowUpdateDialogIfAvailableAsync(UpdateInfo updateInfo)
        {
            // A null `updateInfo` means there is nothing to offer, so no dialog is shown and the
            // task completes at once.
            if (updateInfo != null)
                await ShowUpdateDialogAsync(updateInfo);
        }
        private void StartCapture()
        {
            // The checks run in a fixed order. Operational block first, then profile selection,
            // then the profile-specific branches, and only then the license, support and
            // capture-area checks, which apply to screen capture alone.
            if (BlockIfNotOperational())
                return;

            if (!IsProfileSelected())
            {
                StatusTextBlock.Text = Messages.Profile.SelectRequiredStatus;
                UpdateControlButtonState();
                return;
            }

            // The two profile branches hand off to their own monitoring start methods and return
            // before the license check below. Any gating they need happens inside those methods.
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

            if (!EnsureLicensedOrShowMessage())
                return;

            if (!IsCaptureSupported)
            {
                StatusTextBlock.Text = GetString("MainWindow_CaptureNotSupported");
                return;
            }

            // Starting without a capture area is refused with a warning dialog and a log entry, so
            // `_captureService.StartCapture` is only reached with a valid area.
            if (!_captureService.HasValidCaptureArea())
            {
                LogMonitorAction("start", ErrorSourceCapture, "no-capture-area");
                ShowCaptureAreaWarning();
                return;
            }

            try
            {
                _captureService.StartCapture();
                LogMonitorAction("start", ErrorSourceCapture, "started");
                // Clearing the not-resumed notice and the last recognized number means the status
                // line starts from the waiting text rather than stale state.
                _captureNotResumedNotice = false;
                UpdateTrayStateForCurrentProfile();
                _currentRecognizedNumber = "";
                StatusTextBlock.Text = GetString("MainWindow_ControlStatus_Waiting");

                // Persisting `AutoStartCapture = true` is what lets `OnLaunchedAutomatically`
                // later see that capture had been running. `StopCapture` sets it back to false.
                _settingsService.Settings.AutoStartCapture = true;
                _settingsService.Save();
                // The window hides only after a successful start. On failure the exception text
                // stays visible in the status line as a transient error.
                Hide();
            }
            catch (Exception ex)
            {
                LogMonitorAction("start", ErrorSourceCapture, "error");
                DiagLog.Error("UI.start-capture", ex);
                StatusTextBlock.Text = FormatString("MainWindow_ErrorStartingCapture", ex.Message);
                SetTransientStatusError(StatusTextBlock.Text);
            }
        }

        public bool OnLaunchedFromWindowsAutostart()
            => OnLaunchedAutomatically("autostart-boot");

        /// <summary>Called by App after a catch-up install; handled like a Windows autostart.</summary>
        public void OnLaunchedAfterUpdate()
            => OnLaunchedAutomatically("autostart-updated");

        /// <summary>Shared silent-resume body — boot and post-update differ only in the BOOT trace trigger.</summary>
        private bool OnLaunchedAutomatically(string trigger)
        {
            try
            {
                // The four profiles listed here are resumed by `TryBootAutoStart` after deferral,
                // and the method reports false for them. The caller therefore sees true only when
                // the not-resumed notice was set below.
                ProfileType? profile = _settingsService?.Settings.SelectedProfile;
                if (profile is ProfileType.Wildberries or ProfileType.Ozon or ProfileType.YandexMarket or ProfileType.Avito)
                {
                    // Defer until the activation event queue is pumping (see _bootAutoStartPending).
                    _bootAutoStartPending = true;
                    // If `_ui` is null, nothing is enqueued, yet `_bootAutoStartPending` stays
                    // true.
                    _ui?.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(() => { TryBootAutoStart(trigger); }));
                    return false;
                }

                if (_settingsService?.Settings.SelectedProfile != ProfileType.Manual)
                    return false;

                // For the remaining profile no capture starts automatically. When capture had been
                // on and is not running now, only a notice is raised so the user can restart it by
                // hand.
                if (!_settingsService.Settings.AutoStartCapture || _captureService.IsCapturing)
                    return false;

                _captureNotResumedNotice = true;
                UpdateControlButtonState();
                return true;
            }
            catch (Exception)
            {
                // Any failure while reading settings counts as nothing to resume, so an automatic
                // launch never throws from here.
                return false;
            }
        }

        private string GetCaptureNotResumedText()
        {
            var notResumed = GetString("MainWindow_StatusCaptureNotResumed");
            var hotKey = _settingsService?.Settings.HotKeySettings?.StartStopCapture;
            // A null hotkey or a zero key code means no start/stop hotkey is assigned, so the
            // plain text is returned. Otherwise the hotkey's display text is appended in
            // parentheses.
            if (hotKey is null || hotKey.KeyCode == 0)
                return notResumed;
            return $"{notResumed} ({GetHotKeyDisplayText(hotKey)})";
        }
        private void StopCapture()
        {
            // These branches mirror `StartCapture`, so a profile that started its own monitoring
            // is stopped by its matching method and the capture service is left untouched.
            if (IsWildberriesProfile())
            {
                StopWbMonitoring();
                return;
            }

            if (IsBridgeProfile())
            {
                StopOzonMonitoring();
                return;
            }

            if (!IsCaptureSupported)
                return;

            try
            {
                _captureService.StopCapture();
                LogMonitorAction("stop", ErrorSourceCapture, "stopped");
                UpdateTrayStateForCurrentProfile();
                _currentRecognizedNumber = "";
                StatusTextBlock.Text = GetString("MainWindow_StatusStopped");

                // Clearing `AutoStartCapture` here keeps an explicit stop from raising the
                // not-resumed notice on the next automatic launch.
                _settingsService.Settings.AutoStartCapture = false;
                _settingsService.Save();
            }
            catch (Exception ex)
            {
                // This error text is hard-coded, unlike the resource string used when a start
                // fails.
                StatusTextBlock.Text = $"Error stopping capture: {ex.Message}";
                SetTransientStatusError(StatusTextBlock.Text);
            }
        }


        private void ShowLicenseRequiredMessage()
        {
            DialogHelper.ShowLicenseRequired(Content.XamlRoot);
        }

        private bool EnsureLicensedOrShowMessage(Action? action = null)
        {
            // When work is refused, a dialog appears only if no license-loss wait is active, no
            // update dialog is open and no update is required. This avoids stacking a second
            // dialog over one that already explains the block.
            if (!LicenseLossWait.CanStartWork(_isLicensed, _licenseGateActive))
            {
                // While the license-loss wait is pending, its dialog owns messaging.
                if (!_licenseGateActive && !_updateDialogShowing)
                {
                    if (_updateService?.IsUpdateRequired != true)
                    {
                        ShowLicenseRequiredMessage();
                    }
                }
                return false;
            }

            // The optional action runs only after the gate passes, so callers can put
            // licensed-only work here and read the return value as "did it run".
            action?.Invoke();
            return true;
        }

        private void ShowCaptureAreaWarning()
        {
            DialogHelper.ShowWarning(
                GetString("MainWindow_CaptureAreaWarningTitle"),
                GetString("MainWindow_CaptureAreaWarningMessage"),
                Content.XamlRoot);
        }

        private void LoadPrinters()
        {
            try
            {
                var printers = _printService.GetAvailablePrinters();
                PrinterComboBox.ItemsSource = printers;

                var savedPrinter = _printService.Settings.PrinterName;
                // The saved printer name is matched exactly against the available list. A printer
                // that no longer exists gives -1 and falls through to picking the first entry.
                var index = Array.IndexOf(printers, savedPrinter);
                if (index >= 0)
                {
                    PrinterComboBox.SelectedIndex = index;
                }
                else if (printers.Length > 0)
                {
                    // The fallback first printer is also written to settings, so later prints use
                    // the printer the combo shows. With an empty list nothing is selected and
                    // nothing is saved.
                    PrinterComboBox.SelectedIndex = 0;
                    if (PrinterComboBox.SelectedItem is string defaultPrinter)
                    {
                        _printService.SetPrinter(defaultPrinter);
                        SaveSettings();
                    }
                }

                SyncPrintSpeedModeComboBox();
                // The TSPL probe is fire-and-forget here, so loading printers never waits on the
                // printer. Any exception in this method is logged and shown in the status line,
                // and leaves the combo as far as it got.
                _ = RefreshTsplSupportAsync(false);
            }
            catch (Exception ex)
            {
                DiagLog.Error("UI.load-printers", ex);
                StatusTextBlock.Text = FormatString("MainWindow_ErrorLoadingPrinters", ex.Message);
                SetTransientStatusError(StatusTextBlock.Text);
            }
        }

        private async void PrinterComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            if (PrinterComboBox.SelectedItem is string newPrinter)
            {
                // The change is recorded before `SetPrinter` so that the old printer name is still
                // available as the previous value.
                this.NoteSettingChange(UsageRegistry.PrinterSelected, _printService.Settings.PrinterName, newPrinter);
                _printService.SetPrinter(newPrinter);
                SaveSettings();
                UpdateAllStatuses();
                UpdateLabelEditorRow();
                await RefreshTsplSupportAsync(false);
            }
        }

        private async void PrintSpeedModeComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isLoadingPrintSpeedMode)
                return;

            if (PrintSpeedModeComboBox.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
                return;

            // Any tag other than the TSPL bitmap tag maps to Windows mode, so an unexpected tag
            // falls back to Windows printing.
            var mode = tag == nameof(PrintSpeedMode.BitmapTspl) ? PrintSpeedMode.BitmapTspl : PrintSpeedMode.Windows;
            this.NoteSettingChange(UsageRegistry.PrintMode, _settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile), mode);
            // Print mode is stored per profile. Switching profiles can therefore show a different
            // mode, which `SyncPrintSpeedModeComboBox` reflects.
            _settingsService.Settings.SetPrintMode(_settingsService.Settings.SelectedProfile, mode);
            SaveSettings();
            UpdatePrintSpeedModeStatus();
            await RefreshTsplSupportAsync(false);
        }

        private void PopulatePrintSpeedModeComboBox()
        {
            if (PrintSpeedModeComboBox == null)
                return;

            // The loading flag makes `PrintSpeedModeComboBox_SelectionChanged` ignore the
            // selection events that clearing and refilling the items can raise. The `finally`
            // resets it even if a resource lookup throws.
            _isLoadingPrintSpeedMode = true;
            try
            {
                PrintSpeedModeComboBox.Items.Clear();
                PrintSpeedModeComboBox.Items.Add(new ComboBoxItem
                {
                    Content = GetString("MainWindow_PrintSpeedMode_Windows"),
                    Tag = nameof(PrintSpeedMode.Windows)
                });
                PrintSpeedModeComboBox.Items.Add(new ComboBoxItem
                {
                    Content = GetString("MainWindow_PrintSpeedMode_BitmapTspl"),
                    Tag = nameof(PrintSpeedMode.BitmapTspl)
                });
            }
            finally
            {
                _isLoadingPrintSpeedMode = false;
            }
        }

        private void SyncPrintSpeedModeComboBox()
        {
            if (PrintSpeedModeComboBox == null)
                return;

            _isLoadingPrintSpeedMode = true;
            try
            {
                // The combo is matched by tag, not by index, so reordering the items in
                // `PopulatePrintSpeedModeComboBox` does not break syncing. If no item carries the
                // tag, the current selection is left as is.
                var target = _settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile) == PrintSpeedMode.BitmapTspl
                    ? nameof(PrintSpeedMode.BitmapTspl)
                    : nameof(PrintSpeedMode.Windows);

                foreach (var raw in PrintSpeedModeComboBox.Items)
                {
                    if (raw is ComboBoxItem item && string.Equals(item.Tag as string, target, StringComparison.Ordinal))
                    {
                        PrintSpeedModeComboBox.SelectedItem = item;
                        return;
                    }
                }
            }
            finally
            {
                _isLoadingPrintSpeedMode = false;
            }
        }

        private async Task RefreshTsplSupportAsync(bool forceRefresh)
        {
            var printerName = _printService.Settings.PrinterName?.Trim() ?? string.Empty;
            // With no printer name there is nothing to probe, so the status is set to "no printer"
            // and support is cleared without calling the capability service.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                _isTsplSupported = false;
                _tsplSupportStatusText = GetString("MainWindow_TsplSupport_NoPrinter");
                UpdatePrintSpeedModeStatus();
                return;
            }

            // In Windows mode no probe is made and the previous support values are kept.
            // `UpdatePrintSpeedModeStatus` hides the status line in that mode anyway.
            if (_settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile) == PrintSpeedMode.Windows)
            {
                UpdatePrintSpeedModeStatus();
                return;
            }

            TsplProbeResult probe;
            try
            {
                // Label width and height are part of the probe input, which is why a size change
                // forces a fresh probe instead of a cached answer.
                probe = await _tsplCapabilityService.GetCachedOrProbeAsync(
                    printerName,
                    _printService.Settings.LabelWidthMm,
                    _printService.Settings.LabelHeightMm,
                    forceRefresh);
            }
            catch (Exception ex)
            {
                // A failed probe is turned into an Unsupported result carrying the exception
                // message. The UI then shows "unsupported" rather than propagating the error.
                probe = new TsplProbeResult(printerName, TsplSupportLevel.Unsupported, DateTime.Now, null, ex.Message);
            }

            _isTsplSupported = probe.IsSupported;
            _tsplSupportStatusText = probe.IsSupported
                ? GetString("MainWindow_TsplSupport_Supported")
                : GetString("MainWindow_TsplSupport_Unsupported");
            UpdatePrintSpeedModeStatus();
        }

        private void UpdatePrintSpeedModeStatus()
        {
            // Label appearance rows are refreshed first and independently of the null checks
            // below, so they update even when the print mode controls are absent.
            UpdateLabelAppearanceRows();
            if (PrintSpeedModeComboBox == null || PrintSpeedModeStatusText == null)
                return;

            PrintSpeedModeLabel.Visibility = Visibility.Collapsed;
            PrintSpeedModeComboBox.Visibility = Visibility.Visible;
            PrintSpeedModeStatusText.Visibility = Visibility.Visible;

            if (!IsProfileSelected())
            {
                PrintSpeedModeComboBox.IsEnabled = false;
                PrintSpeedModeStatusText.Text = Messages.Profile.SelectRequiredStatus;
                ToolTipService.SetToolTip(PrintSpeedModeStatusText, PrintSpeedModeStatusText.Text);
                // Brush colors come from application resources. If a key is missing or is not a
                // solid brush, the foreground stays unchanged rather than throwing.
                if (Application.Current.Resources.TryGetValue("PendingBrush", out var pendingColorObj) &&
                    pendingColorObj is Microsoft.UI.Xaml.Media.SolidColorBrush pendingBrush)
                {
                    PrintSpeedModeStatusText.Foreground = pendingBrush;
                }
                return;
            }

            PrintSpeedModeComboBox.IsEnabled = true;
            // Visibility follows the combo's selected tag, not the stored setting. The status line
            // shows only while the TSPL bitmap item is selected.
            var selectedTag = (PrintSpeedModeComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (selectedTag != nameof(PrintSpeedMode.BitmapTspl))
            {
                PrintSpeedModeStatusText.Visibility = Visibility.Collapsed;
                return;
            }

            PrintSpeedModeStatusText.Visibility = Visibility.Visible;
            PrintSpeedModeStatusText.Text = _tsplSupportStatusText;
            ToolTipService.SetToolTip(PrintSpeedModeStatusText, _tsplSupportStatusText);
            // Example: with the TSPL bitmap mode selected and a probe that reported support, the
            // text shows the supported string in the checkmark brush. Otherwise it shows the
            // pending brush.
            var colorKey = _isTsplSupported ? "CheckmarkBrush" : "PendingBrush";
            if (Application.Current.Resources.TryGetValue(colorKey, out var colorObj) &&
                colorObj is Microsoft.UI.Xaml.Media.SolidColorBrush brush)
            {
                PrintSpeedModeStatusText.Foreground = brush;
            }
        }

        private void PrinterSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage())
                return;
                
            var printer = PrinterComboBox.SelectedItem as string;
            if (printer != null && !string.IsNullOrEmpty(printer))
            {
                OpenPrinterSettings(printer);
            }
            else
            {
                ShowNoPrinterSelectedWarning();
            }
        }

        private void TestPrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage())
                return;
                
            var printer = PrinterComboBox.SelectedItem as string;
            if (printer != null && !string.IsNullOrEmpty(printer))
            {
                // One-off smoke test in the configured cell window: clamp a representative 123 into the
                // min..max range so a customised range is reflected in this print too.
                var filter = _settingsService.Settings.PrintFilterSettings;
                // Example: with min 200 and max 500 the test prints 200, and with min 1 and max
                // 100 it prints 100. If max is below min, the range is ignored and 123 prints
                // unchanged.
                int testCell = 123;
                if (filter.MaxPrintNumber >= filter.MinPrintNumber)
                    testCell = Math.Clamp(testCell, filter.MinPrintNumber, filter.MaxPrintNumber);
                if (DiagLog.Enabled)
                    DiagLog.Event("UI.TESTPRINT", new DiagFields()
                        .Add("cell", testCell)
                        .Add(ErrorSourcePrinter, printer)
                        .Add(ErrorSourceProfile, DiagProfileCode(_settingsService.Settings.SelectedProfile)));
                // The test print task is not awaited, so the click returns at once and print
                // errors surface through the print service rather than here.
                _ = _printService.PrintTestNumberAsync(testCell.ToString());
            }
            else
            {
                ShowNoPrinterSelectedWarning();
            }
        }

        private void OpenPrinterSettings(string printer)
        {
            try
            {
                // A printer name containing a quote or a line break is rejected before any process
                // starts. The catch below turns that into the error dialog.
                if (printer.Contains('"') || printer.Contains('\r') || printer.Contains('\n'))
                    throw new ArgumentException(GetString("MainWindow_ErrorInvalidPrinterName"), ErrorSourcePrinter);

                string rundll = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
                // `ArgumentList` passes each element as its own argument, so the printer name
                // reaches `PrintUIEntry` as one argument after `/n`, and `/e` asks for the
                // printing preferences of that printer.
                var settingsProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = rundll,
                    UseShellExecute = false,
                    ArgumentList = { "printui.dll,PrintUIEntry", "/e", "/n", printer }
                });
                // Cached driver answers are dropped as soon as the dialog opens, and again when it
                // closes, so settings changed in the dialog are re-read on the next print.
                PrintService.ForgetDriverAnswers();
                ForgetDriverAnswersWhenClosed(settingsProcess);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(GetString("MainWindow_ErrorOpenPrinterSettingsTitle"),
                    GetString("MainWindow_ErrorOpenPrinterSettings") + ": " + ex.Message);
            }
        }

        private static void ForgetDriverAnswersWhenClosed(Process? settingsProcess)
        {
            if (settingsProcess == null)
            {
                return;
            }

            try
            {
                // The handler is attached before `EnableRaisingEvents` is turned on. It disposes
                // the process after clearing the answers, so this handler is what owns the
                // `Process` object.
                settingsProcess.Exited += (_, _) =>
                {
                    PrintService.ForgetDriverAnswers();
                    settingsProcess.Dispose();
                };
                settingsProcess.EnableRaisingEvents = true;
            }
            catch
            {
            }
        }

        private void ShowNoPrinterSelectedWarning()
        {
            DialogHelper.ShowWarning(
                GetString("MainWindow_PrinterWarningTitle"),
                GetString("MainWindow_PrinterWarningMessage"),
                Content.XamlRoot);
        }

        private static int IndexOfSizePresetId(string presetId)
        {
            for (int i = 0; i < PrinterSettings.SizePresetDefinitions.Count; i++)
            {
                if (string.Equals(PrinterSettings.SizePresetDefinitions[i].Id, presetId, StringComparison.Ordinal))
                    return i;
            }

            // An unknown preset ID resolves to the last definition instead of -1, so callers can
            // always index `SizePresetDefinitions` with the result.
            return PrinterSettings.SizePresetDefinitions.Count - 1;
        }

        private void ApplySizePresetId(string presetId, bool persistImmediately)
        {
            // The preset ID and its display name are written to both the print service's settings
            // and the settings service's printer settings, keeping the two copies in step.
            _printService.Settings.SizePresetId = presetId;
            var label = PrinterSettings.GetSizePresetDisplayName(presetId);
            _printService.Settings.SelectedSizePreset = label;
            _settingsService.Settings.PrinterSettings.SizePresetId = presetId;
            _settingsService.Settings.PrinterSettings.SelectedSizePreset = label;
            // A failed immediate save is ignored. The values stay in memory and are written by the
            // next successful save.
            if (persistImmediately)
            {
                try
                {
                    _settingsService.Save();
                }
                catch (Exception)
                {
                }
            }
        }

        private void LoadSizePresets()
        {
            // The previous value of `_isInitializing` is restored in `finally` rather than reset
            // to false. That way a call made during startup does not end the initialization guard
            // early.
            bool wasInit = _isInitializing;
            _isInitializing = true;
            try
            {
                SizePresetComboBox.ItemsSource = PrinterSettings.SizePresetDefinitions
                    .Select(d => PrinterSettings.GetSizePresetDisplayName(d.Id))
                    .ToList();

                string presetId = _printService.Settings.SizePresetId;
                // An unrecognized stored preset is repaired from the label dimensions. Example:
                // 58x40 matching a defined preset takes that preset's ID, unmatched positive
                // dimensions become "custom", and zero dimensions fall back to "40x30". The repair
                // is saved at once.
                if (!PrinterSettings.IsKnownSizePresetId(presetId))
                {
                    string? match = PrinterSettings.FindSizePresetIdByDimensions(
                        _printService.Settings.LabelWidthMm,
                        _printService.Settings.LabelHeightMm);
                    bool wasCustomWithDims = _printService.Settings.LabelWidthMm > 0 &&
                                             _printService.Settings.LabelHeightMm > 0;
                    if (match != null)
                        presetId = match;
                    else
                        presetId = wasCustomWithDims ? "custom" : "40x30";
                    ApplySizePresetId(presetId, persistImmediately: true);
                }

                int index = IndexOfSizePresetId(presetId);
                SizePresetComboBox.SelectedIndex = index;
                _isCustomSizeSelected = presetId == "custom";

                CustomSizeGrid.Visibility = _isCustomSizeSelected ? Visibility.Visible : Visibility.Collapsed;
                // A custom size keeps the stored width and height. A preset overwrites them with
                // the preset's dimensions, so a preset always wins over any leftover custom
                // values.
                if (_isCustomSizeSelected)
                {
                    WidthNumberBox.Text = _printService.Settings.LabelWidthMm.ToString();
                    HeightNumberBox.Text = _printService.Settings.LabelHeightMm.ToString();
                }
                else
                {
                    var (_, w, h) = PrinterSettings.SizePresetDefinitions[index];
                    _printService.Settings.LabelWidthMm = w;
                    _printService.Settings.LabelHeightMm = h;
                    WidthNumberBox.Text = w.ToString();
                    HeightNumberBox.Text = h.ToString();
                }

                UpdateLabelSizeStatus();
            }
            finally
            {
                _isInitializing = wasInit;
            }
        }

        private async void SizePresetComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            int selectedIndex = SizePresetComboBox.SelectedIndex;
            // A cleared selection (index -1) or an index beyond the definitions is ignored, so the
            // tuple deconstruction below always has a valid entry.
            if (selectedIndex < 0 || selectedIndex >= PrinterSettings.SizePresetDefinitions.Count)
                return;

            var (presetId, newW, newH) = PrinterSettings.SizePresetDefinitions[selectedIndex];
            // Old and new values are captured as "ID WxH" before the preset is applied, because
            // applying it overwrites the fields the old value is read from.
            this.NoteSettingChange(UsageRegistry.LabelSize, $"{_printService.Settings.SizePresetId} {_printService.Settings.LabelWidthMm}x{_printService.Settings.LabelHeightMm}", $"{presetId} {newW}x{newH}");

            // The save is deferred here because `SaveSettings` runs below after the dimensions are
            // updated, so one save covers both.
            ApplySizePresetId(presetId, persistImmediately: false);
            _isCustomSizeSelected = presetId == "custom";

            CustomSizeGrid.Visibility = _isCustomSizeSelected ? Visibility.Visible : Visibility.Collapsed;
            // Choosing "custom" leaves the current width and height untouched, so the custom
            // fields open with the last size in use.
            if (!_isCustomSizeSelected)
            {
                _printService.Settings.LabelWidthMm = newW;
                _printService.Settings.LabelHeightMm = newH;
                WidthNumberBox.Text = newW.ToString();
                HeightNumberBox.Text = newH.ToString();
            }

            SaveSettings();
            UpdateLabelEditorRow();
            UpdateLabelSizeStatus();
            UpdateCaptureStatus();
            // Label size is part of the probe input, so the cached TSPL answer is bypassed.
            await RefreshTsplSupportAsync(forceRefresh: true);
        }

        private void PopulateOrientationComboBox()
        {
            if (OrientationComboBox == null) return;
            // The loading flag stops both orientation handlers from reacting to items being
            // cleared and added here.
            _isLoadingOrientation = true;
            try
            {
                OrientationComboBox.Items.Clear();
                OrientationComboBox.Items.Add(new ComboBoxItem
                {
                    Content = GetString("MainWindow_Orientation_Portrait"),
                    Tag = "Portrait"
                });
                OrientationComboBox.Items.Add(new ComboBoxItem
                {
                    Content = GetString("MainWindow_Orientation_Landscape"),
                    Tag = "Landscape"
                });
            }
            finally
            {
                _isLoadingOrientation = false;
            }
        }

        private void SyncOrientationControls()
        {
            if (OrientationComboBox == null || Rotate180ComboBox == null) return;
            _isLoadingOrientation = true;
            try
            {
                var target = _printService.Settings.IsLandscape
                    ? "Landscape"
                    : "Portrait";
                foreach (var raw in OrientationComboBox.Items)
                {
                    if (raw is ComboBoxItem item && string.Equals(item.Tag as string, target, StringComparison.Ordinal))
                    {
                        OrientationComboBox.SelectedItem = item;
                        break;
                    }
                }

                // The rotation items are created only on the first call. Later calls only refresh
                // their text from the resources, so the tags and the index-to-value mapping stay
                // fixed.
                if (Rotate180ComboBox.Items.Count == 0)
                {
                    Rotate180ComboBox.Items.Add(new ComboBoxItem { Content = GetString("MainWindow_Rotate180_Off"), Tag = "0" });
                    Rotate180ComboBox.Items.Add(new ComboBoxItem { Content = GetString("MainWindow_Rotate180_On"), Tag = "1" });
                }
                else
                {
                    ((ComboBoxItem)Rotate180ComboBox.Items[0]).Content = GetString("MainWindow_Rotate180_Off");
                    ((ComboBoxItem)Rotate180ComboBox.Items[1]).Content = GetString("MainWindow_Rotate180_On");
                }

                // Index 1 is the item tagged "1", which the `Rotate180` handler reads as on. Index
                // 0 is off.
                Rotate180ComboBox.SelectedIndex = _printService.Settings.Rotate180 ? 1 : 0;
                OrientationLabel.Text = GetString("MainWindow_OrientationLabel");
            }
            finally
            {
                _isLoadingOrientation = false;
            }
        }

        private void OrientationComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isLoadingOrientation) return;
            if (OrientationComboBox.SelectedItem is not ComboBoxItem item) return;
            this.NoteSettingChange(UsageRegistry.LabelOrientation, _printService.Settings.IsLandscape, string.Equals(item.Tag as string, "Landscape", StringComparison.Ordinal));
            // Landscape is set only when the tag equals the landscape name exactly. Any other
            // item, including an unexpected tag, stores portrait.
            _printService.Settings.IsLandscape = string.Equals(item.Tag as string, "Landscape", StringComparison.Ordinal);
            SaveSettings();
            // The label editor row is refreshed after an orientation change, which the `Rotate180`
            // handler does not do.
            UpdateLabelEditorRow();
        }

        private void Rotate180ComboBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isLoadingOrientation) return;
            this.NoteSettingChange(UsageRegistry.LabelRotate180, _printService.Settings.Rotate180, (Rotate180ComboBox.SelectedItem as ComboBoxItem)?.Tag as string == "1");
            // A null selection or any tag other than "1" stores `Rotate180` as false.
            _printService.Settings.Rotate180 = (Rotate180ComboBox.SelectedItem as ComboBoxItem)?.Tag as string == "1";
            SaveSettings();
        }
    }
}
