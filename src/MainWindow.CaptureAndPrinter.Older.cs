/*
 * Handles the automatic-launch check, stopping capture, the license gate, and the printer and
 * label settings panel of the main window. The panel covers the printer list, the print mode
 * (Windows or BitmapTspl) with its TSPL support probe, the label size presets, orientation, 180°
 * rotation and density. Printer and label values live in _printService.Settings, while
 * profile-level values such as the print mode and AutoStartCapture live in
 * _settingsService.Settings. ApplySizePresetId writes the preset to both. Code that sets a
 * selection itself first raises _isInitializing or one of the _isLoading* flags, so the matching
 * SelectionChanged handler returns without saving. RefreshTsplSupportAsync fills _isTsplSupported
 * and _tsplSupportStatusText, which UpdatePrintSpeedModeStatus then shows; the Populate methods
 * must fill the combo boxes before the Sync methods can select an item in them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using WF = System.Windows.Forms;

namespace pridevio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Called when the app was launched automatically rather than by the user.
        /// Marketplace profiles queue the boot auto-start on the UI thread; otherwise,
        /// when capture was meant to start automatically but is not running, the
        /// "capture not resumed" notice is raised and true is returned.
        /// </summary>
        private bool OnLaunchedAutomatically(string trigger)
        {
            // Any exception thrown while reading settings or queuing work ends in false, so no
            // notice is raised.
            try
            {
                // The switch value is a nullable profile, so a null _settingsService falls to the
                // default branch, and the null check there returns false.
                switch (_settingsService?.Settings.SelectedProfile)
                {
                    case ProfileType.Wildberries:
                    case ProfileType.Bridge:
                    case ProfileType.BridgeServer:
                        // The flag is set before the work is queued, so the pending state is
                        // already visible when TryBootAutoStart runs later on the UI thread. False
                        // is returned because this path shows no notice.
                        _bootAutoStartPending = true;
                        _ui?.TryEnqueue(() => TryBootAutoStart(trigger));
                        return false;

                    default:
                        // Only the Pdd profile with AutoStartCapture on and capture not running
                        // reaches the notice. For example, Pdd with AutoStartCapture true and
                        // IsCapturing false sets the notice and returns true, while the same
                        // settings with IsCapturing true return false.
                        if (_settingsService == null || _settingsService.Settings.SelectedProfile != ProfileType.Pdd
                            || !_settingsService.Settings.AutoStartCapture || _captureService.IsCapturing)
                            return false;
                        // The flag is set before UpdateControlButtonState so the button refresh
                        // can read it.
                        _captureNotResumedNotice = true;
                        UpdateControlButtonState();
                        return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The yellow token message ("Capture not resumed"), with the
        /// start/stop hotkey chord included when one is configured.
        /// </summary>
        private string GetCaptureNotResumedText()
        {
            string text = GetString("MainWindow_StatusCaptureNotResumed");
            // A KeyCode of 0 counts as no hotkey. Otherwise the chord text is appended in
            // parentheses after the localized message.
            var hotkey = _settingsService?.Settings.HotKeySettings?.StartStopCapture;
            if (hotkey != null && hotkey.KeyCode != 0)
                text += " (" + GetHotKeyDisplayText(hotkey) + ")";
            return text;
        }

        private void StopCapture()
        {
            // The Wildberries and Bridge profiles stop their own monitoring instead of
            // _captureService. They return before AutoStartCapture is touched, so that setting is
            // left as it was.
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

            // Profiles without capture support return silently, with no status change.
            if (!IsCaptureSupported)
            {
                return;
            }

            try
            {
                _captureService.StopCapture();
                LogMonitorAction("stop", "capture", "stopped");
                UpdateTrayStateForCurrentProfile();
                // Clear states when capture stops
                _currentRecognizedNumber = "";
                StatusTextBlock.Text = GetString("MainWindow_StatusStopped");
                // Do not start capture automatically next time
                _settingsService.Settings.AutoStartCapture = false;
                _settingsService.Save();
            }
            catch (Exception ex)
            {
                // A failure from StopCapture or Save leaves the text the catch writes in the
                // status line; settings already changed before the throw stay changed.
                StatusTextBlock.Text = $"Error stopping capture: {ex.Message}";
            }
        }

        private void ShowLicenseRequiredMessage()
        {
            DialogHelper.ShowLicenseRequired(Content.XamlRoot);
        }

        /// <summary>
        /// Single gate for every licensed action (print, capture, printer config).
        /// Without a license the action is blocked and the license message is shown,
        /// unless a license gate or a required update is already being handled.
        /// </summary>
        private bool EnsureLicensedOrShowMessage(Action? action = null)
        {
            // False is returned whenever the app is unlicensed. The message is suppressed while a
            // license gate or an update dialog is showing, or while an update is required. The `!=
            // true` comparison treats a null _updateService as "no update required".
            if (!_isLicensed)
            {
                if (!_licenseGateActive && !_updateDialogShowing && _updateService?.IsUpdateRequired != true)
                    ShowLicenseRequiredMessage();
                return false;
            }

            // The optional action runs only when licensed, and true is returned even when no
            // action was passed.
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
                // Array.IndexOf matches the saved name exactly, case-sensitively; a null or
                // missing saved name gives -1 and falls through to the first printer.
                var printers = _printService.GetAvailablePrinters();
                PrinterComboBox.ItemsSource = printers;

                // Select the printer that was previously saved in settings
                var savedPrinter = _printService.Settings.PrinterName;
                int savedIndex = Array.IndexOf(printers, savedPrinter);
                if (savedIndex >= 0)
                {
                    // Setting SelectedIndex raises PrinterComboBox_SelectionChanged, which saves
                    // and re-probes on its own unless _isInitializing is set.
                    PrinterComboBox.SelectedIndex = savedIndex;
                }
                else if (printers.Length > 0)
                {
                    // Select first printer if saved printer not found
                    PrinterComboBox.SelectedIndex = 0;
                    // The fallback printer is stored and saved here, so the settings name a
                    // printer that exists in the list.
                    if (PrinterComboBox.SelectedItem is string selectedPrinter)
                    {
                        _printService.SetPrinter(selectedPrinter);
                        SaveSettings();
                    }
                }
                // The mode combo is synced before the probe, and the probe is started without
                // being awaited or forced, so cached TSPL results can be reused.
                SyncPrintSpeedModeComboBox();
                _ = RefreshTsplSupportAsync(false);
            }
            catch (Exception ex)
            {
                DiagLog.Error("UI.load-printers", ex);
                StatusTextBlock.Text = FormatString("MainWindow_ErrorLoadingPrinters", ex.Message);
            }
        }

        private async void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made while the window initializes are ignored, so loading the list does
            // not record a change or save.
            if (_isInitializing)
                return;

            if (PrinterComboBox.SelectedItem is string selectedPrinter)
            {
                // The old printer name is read before SetPrinter overwrites it, so the change is
                // logged as old → new.
                NoteSettingChange(Services.Usage.UsageRegistry.PrinterSelected,
                    _printService.Settings.PrinterName, selectedPrinter);
                _printService.SetPrinter(selectedPrinter);
                SaveSettings();
                UpdateAllStatuses();
                // The probe is not forced; RefreshTsplSupportAsync itself decides whether the new
                // printer needs probing, based on the mode.
                await RefreshTsplSupportAsync(false);
            }
        }

        private async void PrintSpeedModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _isLoadingPrintSpeedMode is raised by PopulatePrintSpeedModeComboBox and
            // SyncPrintSpeedModeComboBox, so their own selection changes are not saved back.
            if (_isInitializing || _isLoadingPrintSpeedMode)
                return;

            if (PrintSpeedModeComboBox.SelectedItem is not ComboBoxItem { Tag: string tag })
                return;

            // Any tag other than "BitmapTspl" maps to the Windows mode.
            var selectedMode = tag == "BitmapTspl" ? PrintSpeedMode.BitmapTspl : PrintSpeedMode.Windows;
            NoteSettingChange(Services.Usage.UsageRegistry.PrintMode,
                _settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile), selectedMode);
            // The print mode is stored per profile, so switching profiles can bring a different
            // mode back.
            _settingsService.Settings.SetPrintMode(_settingsService.Settings.SelectedProfile, selectedMode);
            SaveSettings();
            UpdatePrintSpeedModeStatus();

            await RefreshTsplSupportAsync(false);
        }

        private void PopulatePrintSpeedModeComboBox()
        {
            if (PrintSpeedModeComboBox == null)
            {
                return;
            }

            // The guard covers Items.Clear and Add, either of which can change the selection and
            // fire the handler.
            _isLoadingPrintSpeedMode = true;
            try
            {
                PrintSpeedModeComboBox.Items.Clear();
                PrintSpeedModeComboBox.Items.Add(new ComboBoxItem
                {
                    Content = GetString("MainWindow_PrintSpeedMode_Windows"),
                    Tag = "Windows"
                });
                PrintSpeedModeComboBox.Items.Add(new ComboBoxItem
                {
                    Content = GetString("MainWindow_PrintSpeedMode_BitmapTspl"),
                    Tag = "BitmapTspl"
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
            {
                return;
            }

            _isLoadingPrintSpeedMode = true;
            try
            {
                // The settings mode is mapped to the tag that PopulatePrintSpeedModeComboBox gave
                // each item; if no item carries that tag, the selection stays unchanged.
                var tag = _settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile) == PrintSpeedMode.BitmapTspl
                    ? "BitmapTspl" : "Windows";
                foreach (var entry in PrintSpeedModeComboBox.Items)
                {
                    if (entry is ComboBoxItem item && string.Equals(item.Tag as string, tag, StringComparison.Ordinal))
                    {
                        PrintSpeedModeComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            finally
            {
                _isLoadingPrintSpeedMode = false;
            }
        }

        /// <summary>
        /// Probes the current printer for TSPL support and stores the outcome in _isTsplSupported
        /// and _tsplSupportStatusText for UpdatePrintSpeedModeStatus. Probe exceptions are caught
        /// here, so the async void handlers that await it do not see them.
        /// </summary>
        private async Task RefreshTsplSupportAsync(bool forceRefresh)
        {
            var printerName = _printService.Settings.PrinterName?.Trim() ?? string.Empty;
            // With a blank or whitespace printer name, TSPL counts as unsupported and a "no
            // printer" status is shown without probing.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                _isTsplSupported = false;
                _tsplSupportStatusText = GetString("MainWindow_TsplSupport_NoPrinter");
                UpdatePrintSpeedModeStatus();
                return;
            }

            // In Windows mode no probe runs and the previous TSPL fields are kept. The status line
            // is hidden anyway, because UpdatePrintSpeedModeStatus only shows it for the
            // BitmapTspl item.
            if (_settingsService.Settings.GetPrintMode(_settingsService.Settings.SelectedProfile) == PrintSpeedMode.Windows)
            {
                UpdatePrintSpeedModeStatus();
                return;
            }

            TsplProbeResult result;
            try
            {
                // The label width and height go to the probe, so a size change calls this with
                // forceRefresh true to bypass a cached result.
                result = await _tsplCapabilityService.GetCachedOrProbeAsync(
                    printerName,
                    _printService.Settings.LabelWidthMm,
                    _printService.Settings.LabelHeightMm,
                    forceRefresh);
            }
            catch (Exception ex)
            {
                // A thrown probe becomes an Unsupported result stamped with the current time,
                // carrying the exception message.
                result = new TsplProbeResult(printerName, TsplSupportLevel.Unsupported, DateTime.Now, null, ex.Message);
            }
            _isTsplSupported = result.IsSupported;
            // Only the supported or unsupported text is shown; other details in the result are not
            // surfaced here.
            _tsplSupportStatusText = result.IsSupported
                ? GetString("MainWindow_TsplSupport_Supported")
                : GetString("MainWindow_TsplSupport_Unsupported");
            UpdatePrintSpeedModeStatus();
        }

        private void UpdatePrintSpeedModeStatus()
        {
            // The density selection is synced first, even when the print-mode controls below are
            // absent.
            UpdateLabelAppearanceRows();
            if (PrintSpeedModeComboBox == null || PrintSpeedModeStatusText == null)
            {
                return;
            }

            // The default layout hides the label and shows the combo and status; the branches
            // below then hide or recolor the status.
            PrintSpeedModeLabel.Visibility = Visibility.Collapsed;
            PrintSpeedModeComboBox.Visibility = Visibility.Visible;
            PrintSpeedModeStatusText.Visibility = Visibility.Visible;

            // With no profile selected, the mode cannot be changed and a pending-colored prompt is
            // shown instead of the TSPL result.
            if (!IsProfileSelected())
            {
                PrintSpeedModeComboBox.IsEnabled = false;
                PrintSpeedModeStatusText.Text = Messages.Profile.SelectRequiredStatus;
                // If the brush resource is missing or is not a SolidColorBrush, the previous
                // Foreground is kept.
                if (Application.Current.Resources.TryGetValue("PendingBrush", out var pendingBrushObj1) && pendingBrushObj1 is SolidColorBrush pendingBrush1)
                {
                    PrintSpeedModeStatusText.Foreground = pendingBrush1;
                }
                return;
            }

            PrintSpeedModeComboBox.IsEnabled = true;
            // The combo's current tag decides visibility here, not the saved mode, so the line
            // follows what the user sees selected.
            var selectedUiMode = (PrintSpeedModeComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (selectedUiMode != "BitmapTspl")
            {
                PrintSpeedModeStatusText.Visibility = Visibility.Collapsed;
                return;
            }

            PrintSpeedModeStatusText.Visibility = Visibility.Visible;
            PrintSpeedModeStatusText.Text = _tsplSupportStatusText;
            // Green-style CheckmarkBrush marks supported TSPL; PendingBrush marks unsupported or
            // not yet known.
            var colorKey = _isTsplSupported ? "CheckmarkBrush" : "PendingBrush";

            if (Application.Current.Resources.TryGetValue(colorKey, out var colorObj) && colorObj is SolidColorBrush colorBrush)
            {
                PrintSpeedModeStatusText.Foreground = colorBrush;
            }
        }

        private void PrinterSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opening printer settings requires a license, like printing and capture.
            if (!EnsureLicensedOrShowMessage())
            {
                return;
            }

            // A null or empty selection shows the "no printer" warning instead.
            if (PrinterComboBox.SelectedItem is string selectedPrinter && !string.IsNullOrEmpty(selectedPrinter))
            {
                OpenPrinterSettings(selectedPrinter);
                return;
            }

            ShowNoPrinterSelectedWarning();
        }

        /// <summary>
        /// "Test Print" prints the sample number 123, clamped into the configured
        /// min/max print range when that range is valid.
        /// </summary>
        private void TestPrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage())
            {
                return;
            }

            if (PrinterComboBox.SelectedItem is string selectedPrinter && !string.IsNullOrEmpty(selectedPrinter))
            {
                var filter = _settingsService.Settings.PrintFilterSettings;
                // The sample is clamped only when the range is valid. For example, Min 200 and Max
                // 500 print 200; Min 1 and Max 100 print 100; Max below Min leaves 123.
                var testNumber = 123;
                if (filter.MaxPrintNumber >= filter.MinPrintNumber)
                {
                    testNumber = Math.Clamp(testNumber, filter.MinPrintNumber, filter.MaxPrintNumber);
                }

                // Diagnostic fields are only built when logging is enabled.
                if (DiagLog.Enabled)
                {
                    DiagLog.Event("UI.TESTPRINT", new DiagFields()
                        .Add("cell", testNumber)
                        .Add("printer", selectedPrinter)
                        .Add("profile", DiagProfileCode(_settingsService.Settings.SelectedProfile)));
                }

                // The print task is not awaited, so the click returns at once while printing
                // continues.
                _printService.PrintNumberAsync(testNumber.ToString(), "test", string.Empty);
                return;
            }

            ShowNoPrinterSelectedWarning();
        }

        private void OpenPrinterSettings(string printer)
        {
            try
            {
                // Names containing a quote or a line break are rejected before any process starts.
                if (printer.Contains('"') || printer.Contains('\r') || printer.Contains('\n'))
                {
                    throw new ArgumentException(GetString("MainWindow_ErrorInvalidPrinterName"), nameof(printer));
                }

                // rundll32 is taken from the system directory by full path. With UseShellExecute
                // false, each ArgumentList entry is passed as its own argument, so a printer name
                // with spaces stays one argument.
                var rundll = System.IO.Path.Combine(Environment.SystemDirectory, "rundll32.exe");
                var startInfo = new ProcessStartInfo
                {
                    FileName = rundll,
                    UseShellExecute = false
                };
                // The PrintUIEntry arguments end with /n followed by the printer name as a
                // separate argument.
                startInfo.ArgumentList.Add("printui.dll,PrintUIEntry");
                startInfo.ArgumentList.Add("/e");
                startInfo.ArgumentList.Add("/n");
                startInfo.ArgumentList.Add(printer);
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // Both the rejection above and a Process.Start failure end here and are shown as
                // an error dialog.
                ShowErrorMessage(
                    GetString("MainWindow_ErrorOpenPrinterSettingsTitle"),
                    GetString("MainWindow_ErrorOpenPrinterSettings") + ": " + ex.Message);
            }
        }

        private void ShowNoPrinterSelectedWarning()
        {
            DialogHelper.ShowWarning(
                GetString("MainWindow_PrinterWarningTitle"),
                GetString("MainWindow_PrinterWarningMessage"),
                Content.XamlRoot);
        }

        /// <summary>
        /// Finds a preset's position by exact, case-sensitive id. An unknown id falls back to the
        /// last definition, and an empty definition list gives -1.
        /// </summary>
        private static int IndexOfSizePresetId(string presetId)
        {
            for (var i = 0; i < PrinterSettings.SizePresetDefinitions.Count; i++)
            {
                if (string.Equals(PrinterSettings.SizePresetDefinitions[i].Id, presetId, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return PrinterSettings.SizePresetDefinitions.Count - 1;
        }

        /// <summary>
        /// The id and its canonical display name are written to both settings objects, so the print
        /// service and the saved settings agree. With persistImmediately false, the caller is
        /// expected to save.
        /// </summary>
        private void ApplySizePresetId(string presetId, bool persistImmediately)
        {
            _printService.Settings.SizePresetId = presetId;
            var canonicalName = PrinterSettings.GetSizePresetDisplayName(presetId);
            _printService.Settings.SelectedSizePreset = canonicalName;
            _settingsService.Settings.PrinterSettings.SizePresetId = presetId;
            _settingsService.Settings.PrinterSettings.SelectedSizePreset = canonicalName;
            if (persistImmediately)
            {
                try
                {
                    // A failed save is swallowed; the in-memory values stay updated.
                    _settingsService.Save();
                }
                catch (Exception)
                {
                }
            }
        }

        private void LoadSizePresets()
        {
            // The previous flag is restored in finally, so a nested call cannot leave
            // initialization switched off early. Meanwhile SizePresetComboBox_SelectionChanged
            // ignores the ItemsSource and SelectedIndex changes made here.
            var wasInitializing = _isInitializing;
            _isInitializing = true;

            try
            {
                // Items are display names in the same order as SizePresetDefinitions, so a combo
                // index is also a definition index.
                SizePresetComboBox.ItemsSource = PrinterSettings.SizePresetDefinitions
                    .Select(definition => PrinterSettings.GetSizePresetDisplayName(definition.Id))
                    .ToList();

                var selectedPresetId = _printService.Settings.SizePresetId;
                // An unknown stored id is resolved from the stored size. For example, dimensions
                // matching a preset pick that preset; 58x40 with no match picks "custom"; 0x0
                // falls back to "40x30".
                if (!PrinterSettings.IsKnownSizePresetId(selectedPresetId))
                {
                    var matchedPresetId = PrinterSettings.FindSizePresetIdByDimensions(
                        _printService.Settings.LabelWidthMm,
                        _printService.Settings.LabelHeightMm);
                    var hasStoredDimensions = _printService.Settings.LabelWidthMm > 0 &&
                                              _printService.Settings.LabelHeightMm > 0;

                    selectedPresetId = matchedPresetId ?? (hasStoredDimensions ? "custom" : "40x30");
                    // The resolved id is saved at once, so the next load finds a known id.
                    ApplySizePresetId(selectedPresetId, persistImmediately: true);
                }

                var selectedIndex = IndexOfSizePresetId(selectedPresetId);
                SizePresetComboBox.SelectedIndex = selectedIndex;

                _isCustomSizeSelected = selectedPresetId == "custom";
                CustomSizeGrid.Visibility = _isCustomSizeSelected ? Visibility.Visible : Visibility.Collapsed;

                // The custom preset keeps the stored dimensions. Any other preset overwrites them
                // with its own size in memory; they are not saved here.
                if (_isCustomSizeSelected)
                {
                    WidthNumberBox.Text = _printService.Settings.LabelWidthMm.ToString();
                    HeightNumberBox.Text = _printService.Settings.LabelHeightMm.ToString();
                }
                else
                {
                    var preset = PrinterSettings.SizePresetDefinitions[selectedIndex];
                    var width = preset.WidthMm;
                    var height = preset.HeightMm;

                    _printService.Settings.LabelWidthMm = width;
                    _printService.Settings.LabelHeightMm = height;
                    WidthNumberBox.Text = width.ToString();
                    HeightNumberBox.Text = height.ToString();
                }

                UpdateLabelSizeStatus();
            }
            finally
            {
                _isInitializing = wasInitializing;
            }
        }

        private async void SizePresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            // An index outside the definition list, such as -1 when nothing is selected, is
            // ignored.
            var selectedIndex = SizePresetComboBox.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= PrinterSettings.SizePresetDefinitions.Count)
            {
                return;
            }

            var preset = PrinterSettings.SizePresetDefinitions[selectedIndex];
            var presetId = preset.Id;
            var width = preset.WidthMm;
            var height = preset.HeightMm;
            // The change is logged as "id WxH" before and after, captured before ApplySizePresetId
            // and the size writes replace the old values.
            NoteSettingChange(Services.Usage.UsageRegistry.LabelSize,
                $"{_printService.Settings.SizePresetId} {_printService.Settings.LabelWidthMm}x{_printService.Settings.LabelHeightMm}",
                $"{presetId} {width}x{height}");
            // No immediate save here, because SaveSettings below persists everything together.
            ApplySizePresetId(presetId, persistImmediately: false);

            _isCustomSizeSelected = presetId == "custom";
            CustomSizeGrid.Visibility = _isCustomSizeSelected ? Visibility.Visible : Visibility.Collapsed;

            // Choosing custom leaves the current width and height in place for the user to edit.
            if (!_isCustomSizeSelected)
            {
                _printService.Settings.LabelWidthMm = width;
                _printService.Settings.LabelHeightMm = height;
                WidthNumberBox.Text = width.ToString();
                HeightNumberBox.Text = height.ToString();
            }

            SaveSettings();
            UpdateLabelSizeStatus();
            UpdateCaptureStatus();
            // The probe is forced because its result depends on the label size that just changed.
            await RefreshTsplSupportAsync(true);
        }

        private void PopulateOrientationComboBox()
        {
            if (OrientationComboBox == null)
            {
                return;
            }

            // The guard keeps Items.Clear and Add from reaching the orientation handler.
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
            if (OrientationComboBox == null || Rotate180ComboBox == null)
            {
                return;
            }

            _isLoadingOrientation = true;
            try
            {
                var wantedTag = _printService.Settings.IsLandscape ? "Landscape" : "Portrait";
                // The cast assumes every item is a ComboBoxItem, as PopulateOrientationComboBox
                // adds them.
                foreach (ComboBoxItem item in OrientationComboBox.Items)
                {
                    if (string.Equals(item.Tag as string, wantedTag, StringComparison.Ordinal))
                    {
                        OrientationComboBox.SelectedItem = item;
                        break;
                    }
                }

                // The rotation items are created on the first sync. Later syncs only reload their
                // text from GetString and rely on index 0 being off and index 1 on.
                if (Rotate180ComboBox.Items.Count == 0)
                {
                    Rotate180ComboBox.Items.Add(new ComboBoxItem
                    {
                        Content = GetString("MainWindow_Rotate180_Off"),
                        Tag = "0"
                    });
                    Rotate180ComboBox.Items.Add(new ComboBoxItem
                    {
                        Content = GetString("MainWindow_Rotate180_On"),
                        Tag = "1"
                    });
                }
                else
                {
                    ((ComboBoxItem)Rotate180ComboBox.Items[0]).Content = GetString("MainWindow_Rotate180_Off");
                    ((ComboBoxItem)Rotate180ComboBox.Items[1]).Content = GetString("MainWindow_Rotate180_On");
                }
                // The index matches the item order: 0 is tag "0" (off) and 1 is tag "1" (on).
                Rotate180ComboBox.SelectedIndex = _printService.Settings.Rotate180 ? 1 : 0;
                OrientationLabel.Text = GetString("MainWindow_OrientationLabel");
            }
            finally
            {
                _isLoadingOrientation = false;
            }
        }

        private void OrientationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isLoadingOrientation)
            {
                return;
            }

            if (OrientationComboBox.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            // Any tag other than "Landscape" counts as portrait.
            var wantsLandscape = string.Equals(item.Tag as string, "Landscape", StringComparison.Ordinal);
            NoteSettingChange(Services.Usage.UsageRegistry.LabelOrientation, _printService.Settings.IsLandscape, wantsLandscape);
            _printService.Settings.IsLandscape = wantsLandscape;
            SaveSettings();
        }

        private void Rotate180ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || _isLoadingOrientation)
            {
                return;
            }

            // No selection, or a tag other than "1", means no rotation.
            var wantsRotate180 = Rotate180ComboBox.SelectedItem is ComboBoxItem item &&
                                 string.Equals(item.Tag as string, "1", StringComparison.Ordinal);
            NoteSettingChange(Services.Usage.UsageRegistry.LabelRotate180, _printService.Settings.Rotate180, wantsRotate180);
            _printService.Settings.Rotate180 = wantsRotate180;
            SaveSettings();
        }

        private void PopulateLabelAppearanceControls()
        {
            // Both controls must exist; otherwise nothing is filled and the density sync is
            // skipped too.
            if (TsplDensityComboBox == null || AcceptanceTimeToggle == null)
            {
                return;
            }

            // The guard covers filling the density items, which can change the selection.
            _isLoadingLabelAppearance = true;
            try
            {
                AcceptanceTimeLabel.Text = GetString("MainWindow_AcceptanceTimeLabel");
                AutomationProperties.SetName(AcceptanceTimeToggle, GetString("MainWindow_AcceptanceTimeA11yName"));
                UpdateAcceptanceTimeHint(_settingsService.Settings.SelectedProfile);
                AcceptanceTimeToggle.IsOn = _printService.Settings.PrintAcceptanceTime;
                UpdateAcceptanceTimeState();

                TsplDensityLabel.Text = GetString("MainWindow_TsplDensityLabel");
                TsplDensityHint.Text = GetString("MainWindow_TsplDensityHint");
                if (TsplDensityTipText != null)
                {
                    TsplDensityTipText.Text = GetString("MainWindow_TsplDensityTip");
                }
                AutomationProperties.SetName(TsplDensityComboBox, GetString("MainWindow_TsplDensityA11yName"));
                AutomationProperties.SetHelpText(TsplDensityComboBox, GetString("MainWindow_TsplDensityTip"));
                TsplDensityComboBox.Items.Clear();
                // Each item's Tag holds the density level as an int, in the order of
                // s_tsplDensityLevels, so the item index equals the array index.
                foreach (var level in s_tsplDensityLevels)
                {
                    TsplDensityComboBox.Items.Add(new ComboBoxItem { Content = GetTsplDensityText(level), Tag = level });
                }
            }
            finally
            {
                _isLoadingLabelAppearance = false;
            }

            UpdateLabelAppearanceRows();
        }

        private void UpdateLabelAppearanceRows()
        {
            if (TsplDensityComboBox == null || _settingsService == null || _printService == null)
            {
                return;
            }

            // An empty combo gives -1. Otherwise the stored density is snapped to a known level
            // and located in s_tsplDensityLevels; a snapped value missing from the array also
            // gives -1.
            var selectedIndex = TsplDensityComboBox.Items.Count > 0
                ? NearestTsplDensityIndex(_printService.Settings.TsplDensity)
                : -1;
            // Returning early when the index already matches avoids a redundant selection change.
            if (TsplDensityComboBox.SelectedIndex == selectedIndex)
            {
                return;
            }

            // The earlier flag value is restored rather than cleared, so a call made while
            // PopulateLabelAppearanceControls holds the flag leaves it raised.
            var wasInitializing = _isLoadingLabelAppearance;
            _isLoadingLabelAppearance = true;
            try
            {
                TsplDensityComboBox.SelectedIndex = selectedIndex;
            }
            finally
            {
                _isLoadingLabelAppearance = wasInitializing;
            }
        }

        private static string GetTsplDensityText(int level)
        {
            // Level 4 shows the light text; every other level shows the standard text.
            return level == 4
                ? GetString("MainWindow_TsplDensity_Light")
                : GetString("MainWindow_TsplDensity_Standard");
        }

        private static int NearestTsplDensityIndex(int density)
        {
            // Snapping first lets a stored density between levels still select the nearest item.
            return Array.IndexOf(s_tsplDensityLevels, PrinterSettings.SnapTsplDensity(density));
        }
    }
}
