/*
 * Keeps the license-loss dialog in step with license snapshots, closes it on the UI dispatcher
 * once the license allows it, and resumes monitoring or flags capture after a restore. It drives
 * print-pause feedback from the shared PrintPause state: every Changed or Skipped event queues one
 * refresh that repaints the InfoBar, the tray icon and a floating badge that follows the active
 * monitor. A scanner-codes window prints pause, start and bag codes on demand. After startup a
 * background task prints the pause code and then the start code once, saving a state string after
 * each step so a restart continues where it stopped. Labels reported by the print service are
 * counted for the rating prompt, with the counting itself done on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;
using pridevio.Windows;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace pridevio;

public sealed partial class MainWindow
{
    /// <summary>
    /// Async void, so the outer catch keeps any failure from escaping to the dispatcher. Polls only
    /// while the dialog is open and not already being closed by the license, and only when
    /// _lossWait grants a poll for this trigger and tick count.
    /// </summary>
    private async void PollLicenseWhileBlocked(string trigger)
    {
        try
        {
            if (_lossDialog == null || !_lossDialogOpened || _lossDialogClosingByLicense)
                return;
            if (!_lossWait.TryBeginPoll(trigger, Environment.TickCount64))
                return;
            LogDialog("license-conversion", "poll", trigger);
            // EndPoll sits in finally so it pairs with every granted TryBeginPoll, even when
            // VerifyAsync throws.
            try { await _licenseService.VerifyAsync("license-wait-" + trigger); }
            finally { _lossWait.EndPoll(); }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Records the snapshot first so the status text and the close check both see it, then
    /// refreshes the text before trying to auto-close.
    /// </summary>
    private void HandleLossDialogSnapshot(LicenseSnapshot snapshot)
    {
        if (_lossDialog == null)
            return;
        _lossWait.NoteSnapshot(snapshot, Environment.TickCount64);
        UpdateLossDialogStatus();
        TryCloseLossDialogByLicense(snapshot, "snapshot");
    }

    private void UpdateLossDialogStatus()
    {
        var host = _lossDialogStatus;
        if (host == null)
            return;
        // Only the payment and offline states have text; every other status yields an empty
        // string, which collapses the status line below.
        string text = _lossWait.Status switch
        {
            LicenseWaitStatus.WaitingPayment => GetString("MainWindow_LicenseWaitPayment"),
            LicenseWaitStatus.Offline => GetString("MainWindow_LicenseWaitOffline"),
            _ => string.Empty
        };
        // Text and visibility are compared before assigning, so repeated identical snapshots do
        // not reset the properties.
        if (host.Text != text)
            host.Text = text;
        var visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (host.Visibility != visibility)
            host.Visibility = visibility;
    }

    private void TryCloseLossDialogByLicense(LicenseSnapshot snapshot, string source)
    {
        var dialog = _lossDialog;
        if (dialog == null || !_lossDialogOpened || _lossDialogClosingByLicense
            || !LicenseLossWait.ShouldClose(snapshot, _lossWait.DialogKey))
            return;
        // The flag is set before queueing so a second snapshot arriving before the dispatcher runs
        // cannot queue a second Hide. It is cleared again when the enqueue is refused, letting a
        // later snapshot retry.
        _lossDialogClosingByLicense = true;
        if (!_ui.TryEnqueue(() => HideLossDialogByLicense(dialog, source)))
            _lossDialogClosingByLicense = false;
    }
    private void HideLossDialogByLicense(ContentDialog dialog, string source)
    {
        // Between queueing and running, the dialog field may have been cleared or replaced; the
        // identity check stops a stale dialog from being hidden.
        if (_lossDialog != dialog)
            return;
        FocusContentBeforeLicenseDialog(true);
        try
        {
            LogDialog("license-conversion", "auto-close", source);
            dialog.Hide();
        }
        catch (Exception ex) { _lossDialogClosingByLicense = false; DiagLog.Error("UI.license-auto-close", ex); }
    }

    /// Remembers which work was running so a restore can resume it.
    private void NoteWorkBeforeLicenseLoss(LicenseStateKind kind)
    {
        // The == true comparison treats a missing monitor service as not monitoring.
        bool monitoring = _wbMonitorService?.IsMonitoring == true || _ozonMonitorService?.IsMonitoring == true;
        // IsCaptureSupported is checked first, so the capture service is only asked when capture
        // is supported.
        bool capturing = IsCaptureSupported && _captureService.IsCapturing;
        _lossWait.NoteLoss(kind, monitoring, capturing);
    }

    /// The service decides what to resume; monitoring restarts through the boot auto-start path.
    private void ResumeAfterLicenseRestored(bool confirmedOnline)
    {
        try
        {
            // The flags are set before UpdateControlButtonState and TryBootAutoStart run, so both
            // already see the pending auto-start and capture notice. Capture is never restarted
            // here; the plan can only raise a notice for it.
            var plan = _lossWait.TakeResumePlan(_settingsService.Settings.SelectedProfile, confirmedOnline);
            if (plan.StartMonitoring) _bootAutoStartPending = true;
            if (plan.CaptureNotice) _captureNotResumedNotice = true;
            LogDialog("license-conversion", "resume",
                $"monitoring={(plan.StartMonitoring ? 1 : 0)} capture={(plan.CaptureNotice ? 1 : 0)} pending={(_bootAutoStartPending ? 1 : 0)} confirmed={(confirmedOnline ? 1 : 0)}");
            UpdateControlButtonState();
            TryBootAutoStart("license-restored");
            UpdateTrayStateForCurrentProfile();
        }
        catch (Exception) { }
    }

    // --- Print pause ---
    //
    // Owns the PrintPause UI wiring: the small badge, the codes window
    // and the native InfoBar.

    /// Profiles that support print pause.
    private static bool IsPrintPauseProfile(ProfileType profile) =>
        profile is ProfileType.Wildberries or ProfileType.Ozon or ProfileType.YandexMarket or ProfileType.Avito;

    /// Subscribes and paints once on startup.
    private void InitPrintPause()
    {
        PrintPause.Changed += PrintPause_Changed;
        PrintPause.Skipped += PrintPause_Skipped;
        // Closing the window unsubscribes and disposes the native forms through DisposePrintPause.
        Closed += (_, _) => DisposePrintPause();
        UpdatePrintPauseTexts();
        RefreshPrintPauseUi();
        // Runs on every start; it returns at once when the one-time codes are already recorded as
        // done.
        SchedulePauseCodesAutoPrint();
    }

    /// Releases native form handles before the process-wide UI dispatcher goes away.
    private void DisposePrintPause()
    {
        // Unsubscribing first matters: a late change would queue RefreshPrintPauseUi, which
        // creates a new badge whenever the pause is active and the field is null.
        PrintPause.Changed -= PrintPause_Changed;
        PrintPause.Skipped -= PrintPause_Skipped;
        try
        {
            _pauseFollowTimer?.Stop();
            _pauseNoticeTimer?.Stop();
            _pauseBadge?.Dispose();
            _pauseCodes?.Dispose();
        }
        catch (Exception) { }
        // Fields are nulled even when Dispose threw, so nothing later touches a half-disposed
        // form.
        _pauseBadge = null;
        _pauseCodes = null;
    }

    /// Called from any thread; the UI refresh is queued to the window's dispatcher.
    private void PrintPause_Changed(object? sender, PrintPauseChange change)
    {
        // The refresh reads the current PrintPause state rather than the event arguments, so
        // queued refreshes that run out of order still show the latest state.
        NoteOperatorActivity();
        _ui.TryEnqueue(RefreshPrintPauseUi);
    }

    /// A skipped job updates the skipped count shown in the UI.
    private void PrintPause_Skipped(object? sender, PrintPauseSkip skip)
    {
        NoteOperatorActivity();
        _ui.TryEnqueue(RefreshPrintPauseUi);
    }

    /// Static strings for the native toolbar control and code window.
    private void UpdatePrintPauseTexts()
    {
        // Only this element is null-checked; the other named elements are used directly, so they
        // must exist whenever it does.
        if (PrintPauseRowText == null) return;
        PrintPauseRowText.Text = Messages.PrintPause.RowTitle;
        PrintPauseRowCaption.Text = Messages.PrintPause.RowCaption;
        PrintPauseCodesButtonText.Text = Messages.PrintPause.RowButton;
        PrintPauseStartButtonText.Text = Messages.PrintPause.StartButton;
        string buttonTip = Messages.PrintPause.RowButtonTip;
        ToolTipService.SetToolTip(PrintPauseCodesButton, buttonTip);
        AutomationProperties.SetName(PrintPauseCodesButton, PrintPauseCodesButtonText.Text);
        AutomationProperties.SetHelpText(PrintPauseCodesButton, buttonTip);
        if (HotkeysTipPauseCodesTitleRun != null && HotkeysTipPauseCodesRun != null)
        {
            HotkeysTipPauseCodesTitleRun.Text = Messages.PrintPause.RowButton;
            HotkeysTipPauseCodesRun.Text = GetString("MainWindow_HotkeysTipPauseCodes");
        }
        // Repaints the bar and badge so they pick up the new strings.
        RefreshPrintPauseUi();
    }

    /// Shows the codes button only for profiles that support print pause.
    private void UpdatePrintPauseRow(ProfileType profile)
    {
        if (PrintPauseRow == null || PrintPauseCodesButton == null) return;
        PrintPauseCodesButton.Visibility = IsPrintPauseProfile(profile)
            ? Visibility.Visible : Visibility.Collapsed;
        if (HotkeysTipPauseCodesText != null)
            HotkeysTipPauseCodesText.Visibility = PrintPauseCodesButton.Visibility;
        // Switching to a profile without print pause also hides an open codes window.
        if (!IsPrintPauseProfile(profile))
            _pauseCodes?.HideOverlay();
    }

    /// Applies PrintPause to the native bar, the tray icon and the small badge.
    private void RefreshPrintPauseUi()
    {
        try
        {
            bool paused = PrintPause.IsPaused;
            int skipped = PrintPause.SkippedCount;
            string main = Messages.PrintPause.BarText;
            // With skipped = 3 the bar reads main + " · " + Skipped(3); with 0 it shows main
            // alone.
            string sub = skipped > 0 ? Messages.PrintPause.Skipped(skipped) : string.Empty;
            if (PrintPauseBar != null)
            {
                PrintPauseBar.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
                PrintPauseBarTitle.Text = Messages.PrintPause.BarTitle;
                PrintPauseBarText.Text = sub.Length > 0 ? main + " · " + sub : main;
            }
            (Microsoft.UI.Xaml.Application.Current as App)?.TrayService?.SetPrintPause(paused);
            if (paused)
            {
                // The badge is created once and reused, so the StartClicked handler is attached
                // only once.
                if (_pauseBadge == null)
                {
                    _pauseBadge = new PrintPauseBadgeForm();
                    _pauseBadge.StartClicked += (_, _) => ResumePrintPause("badge");
                }
                _pauseBadge.SetTexts(
                    Messages.PrintPause.BadgeTitle, main, sub, Messages.PrintPause.StartButton);
                PlacePauseBadge();
                // The timer is created once and re-places the badge every second while paused, so
                // it moves to whichever monitor the user is working on; it is stopped when the
                // pause ends.
                if (_pauseFollowTimer == null)
                {
                    _pauseFollowTimer = _ui.CreateTimer();
                    _pauseFollowTimer.Interval = TimeSpan.FromMilliseconds(1000);
                    _pauseFollowTimer.Tick += (_, _) => PlacePauseBadge();
                }
                _pauseFollowTimer.Start();
            }
            else
            {
                _pauseFollowTimer?.Stop();
                _pauseBadge?.HideOverlay();
            }
        }
        catch (Exception) { }
    }

    /// Bottom-right corner of the monitor being used. Prefer the foreground
    /// window's monitor; fall back to the primary monitor on first show.
    private void PlacePauseBadge()
    {
        var badge = _pauseBadge;
        if (badge == null || !PrintPause.IsPaused)
            return;
        try
        {
            var foreground = GetForegroundWindow();
            if (foreground != IntPtr.Zero)
            {
                // Only windows of other processes are remembered, so focusing this app's own
                // window or the badge does not move it; when the foreground is empty or ours, the
                // last remembered window is kept.
                GetWindowThreadProcessId(foreground, out uint ownerPid);
                if (ownerPid != (uint)Environment.ProcessId)
                    _pauseBadgeMonitorWindow = foreground;
            }
            // With no remembered window, the primary screen is used, or the first screen if there
            // is no primary.
            var screen = _pauseBadgeMonitorWindow == IntPtr.Zero
                ? (Screen.PrimaryScreen ?? Screen.AllScreens[0])
                : Screen.FromHandle(_pauseBadgeMonitorWindow);
            Rectangle area = screen.WorkingArea;
            // The 16 px margin scales with DPI: at 144 DPI it is round(16 × 144 / 96) = 24 px;
            // below 96 DPI it stays at 16.
            int margin = (int)Math.Round(16.0 * Math.Max(96, badge.DeviceDpi) / 96.0);
            var point = new System.Drawing.Point(
                area.Right - badge.Width - margin,
                area.Bottom - badge.Height - margin);
            badge.ShowAt(point);
        }
        catch (Exception) { }
    }

    /// Shared operator resume path for the small badge, the window and the
    /// notification area icon. PrintPause decides what actually happens.
    private void ResumePrintPause(string where)
    {
        // The returned outcome is logged lowercased, so every caller logs the same result words.
        PrintPauseOutcome result = PrintPause.Apply(false, "button:" + where, Stopwatch.GetTimestamp());
        LogPrintPauseUi("start", where, result.ToString().ToLowerInvariant());
    }

    /// Tray double-click has no window-object arguments; it uses the same exact
    /// resume path and lets PrintPause decide whether work can continue.
    public void ResumePrintPauseFromTray()
    {
        // Tray callbacks may arrive off the UI thread, so the resume runs through the dispatcher.
        _ui.TryEnqueue(() => ResumePrintPause("tray"));
    }

    /// InfoBar start action.
    private void PrintPauseStartButton_Click(object sender, RoutedEventArgs e)
    {
        ResumePrintPause("window");
    }

    /// Clears an active pause.
    private void ResetPrintPause(string reason)
    {
        // Returns without logging when no pause is active.
        if (!PrintPause.IsPaused) return;
        PrintPause.Reset(reason);
        LogPrintPauseUi("reset", reason, "changed");
    }

    /// Logs a pause UI action with the current profile.
    private void LogPrintPauseUi(string action, string trigger, string result,
        string? detail = null)
    {
        // Skips building the field set when diagnostics are off.
        if (!DiagLog.Enabled) return;
        DiagLog.Event("UI.PAUSE", new DiagFields()
            .Add("action", action)
            .Add("trigger", trigger)
            .Add(ErrorSourceProfile, DiagProfileCode(_settingsService.Settings.SelectedProfile))
            .Add("result", result)
            .Add("detail", detail));
    }

    // --- Pause codes for the scanner ---

    private void PrintPauseCodesButton_Click(object sender, RoutedEventArgs e)
    {
        // Printing the codes requires a license.
        if (!EnsureLicensedOrShowMessage()) return;
        ShowPrintPauseCodes();
    }

    private void ShowPrintPauseCodes()
    {
        try
        {
            // Created lazily once; Close only hides the overlay, so the same form and its handlers
            // are reused on the next show.
            if (_pauseCodes == null)
            {
                _pauseCodes = new PrintPauseCodesForm();
                _pauseCodes.CloseClicked += (_, _) => _pauseCodes?.HideOverlay();
                _pauseCodes.PrintClicked += (_, pause) => PrintPauseCodeFromWindow(pause);
            }
            // When the window is already visible it keeps its position and its last status; only a
            // fresh show clears the status and computes a new position.
            bool wasVisible = _pauseCodes.Visible;
            _pauseCodes.SetTexts(
                Messages.PrintPause.CodesTitle, Messages.PrintPause.CodesIntro,
                Messages.PrintPause.LabelPause, Messages.PrintPause.LabelStart,
                Messages.PrintPause.Print, PrintPauseHints());
            if (!wasVisible) _pauseCodes.SetStatus(null, false);
            var point = wasVisible ? _pauseCodes.Location : PlaceCodesWindow(_pauseCodes.Size);
            _pauseCodes.ShowAt(point);
            LogPrintPauseUi("codes-window", "button", wasVisible ? "shown-again" : "shown");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The bool in each pair is the Available flag passed to the form; only the extension hints set
    /// it to true. Capacity 5 is the most this method can add, e.g. the first profile hint plus
    /// both extra-source groups: its own hint, bridge, extension, avito bridge, scanner.
    /// </summary>
    private IReadOnlyList<(string Text, bool Available)> PrintPauseHints()
    {
        var hints = new List<(string, bool)>(5);
        var profile = _settingsService.Settings.SelectedProfile;
        bool showWb = profile == ProfileType.Wildberries;
        var extras = EnabledExtraSources();
        bool showAvito = profile == ProfileType.Avito
            || extras.Contains("avito", StringComparer.Ordinal);
        bool showOzon = profile is ProfileType.Ozon or ProfileType.YandexMarket
            || extras.Any(mp => mp is "ozon" or "yandex");
        if (showWb)
            hints.Add((Messages.PrintPause.HintWb, false));
        // The extension check runs only when one of those groups is shown. When both groups are
        // shown, the extension hint appears once, under the first group.
        bool extensionIssue = (showOzon || showAvito) && PrintPauseNeedsNewerExtension();
        if (showOzon)
        {
            hints.Add((Messages.PrintPause.HintBridge, false));
            if (extensionIssue)
                hints.Add((Messages.PrintPause.HintExtension, true));
        }
        if (showAvito)
        {
            hints.Add((Messages.PrintPause.HintBridgeAvito, false));
            if (extensionIssue && !showOzon)
                hints.Add((Messages.PrintPause.HintExtensionAvito, true));
        }
        hints.Add((Messages.PrintPause.HintScanner, false));
        return hints;
    }

    private bool PrintPauseNeedsNewerExtension()
    {
        // A definite answer from the monitor service wins. Otherwise the stored extension version
        // is compared: "1.2.9" is below 1.3.0 and yields true, while a missing or unparsable
        // version yields false and shows no hint.
        if (_ozonMonitorService?.ExtensionSupportsPrintPause() is { } supported)
            return !supported;
        return Version.TryParse(_ozonMonitorService?.ShelfTasks?.ExtensionVersion ?? string.Empty,
                out var extension)
            && Version.TryParse("1.3.0", out var required)
            && extension < required;
    }

    private System.Drawing.Point PlaceCodesWindow(System.Drawing.Size size)
    {
        AppWindow? appWindow = GetAppWindow();
        // A missing AppWindow becomes an empty rectangle, which makes the code fall back to the
        // primary screen and centre the window.
        Rectangle main = appWindow == null
            ? Rectangle.Empty
            : new(appWindow.Position.X, appWindow.Position.Y,
                appWindow.Size.Width, appWindow.Size.Height);
        Screen screen = !main.IsEmpty
            ? Screen.FromRectangle(main)
            : (Screen.PrimaryScreen ?? Screen.AllScreens[0]);
        Rectangle area = screen.WorkingArea;
        // Top is clamped so the window stays inside the working area; with area 0–1040, height 600
        // and main top 700 it becomes clamp(700, 0, 440) = 440.
        int top = Math.Clamp(
            main.IsEmpty ? area.Top + (area.Height - size.Height) / 2 : main.Top,
            area.Top, Math.Max(area.Top, area.Bottom - size.Height));
        // Prefers the right side of the main window with an 8 px gap, then the left side, and
        // centres on the screen only when neither side fits.
        if (!main.IsEmpty && main.Right + 8 + size.Width <= area.Right)
            return new System.Drawing.Point(main.Right + 8, top);
        if (!main.IsEmpty && main.Left - 8 - size.Width >= area.Left)
            return new System.Drawing.Point(main.Left - 8 - size.Width, top);
        return new System.Drawing.Point(
            area.Left + (area.Width - size.Width) / 2,
            area.Top + (area.Height - size.Height) / 2);
    }

    /// <summary>
    /// The pause flag chooses the title, the code text and the kind; the reference string is passed
    /// through unchanged ("button" or "auto-update" in this file).
    /// </summary>
    private static ServiceLabel PauseCodeLabel(bool pause, string reference) => new(
        pause ? Messages.PrintPause.LabelPause : Messages.PrintPause.LabelStart,
        null, pause ? "*NBPAUSE" : "*NBSTART", pause ? "code-pause" : "code-start",
        reference);

    /// <summary>
    /// True gives the M bag label and false the L one, both with the same kind and the same bag
    /// word.
    /// </summary>
    private static ServiceLabel BagCodeLabel(bool m, string reference) => new(
        m ? "M" : "L", Messages.PrintPause.BagWord, m ? "*NBPK-M" : "*NBPK-L",
        "code-bag", reference);

    private async void PrintPauseCodeFromWindow(bool pause)
    {
        var form = _pauseCodes;
        // The flag blocks overlapping prints from repeated clicks, and the print button is
        // disabled until the finally block re-enables it, including after an exception.
        if (form == null || _pauseCodesPrinting) return;
        _pauseCodesPrinting = true;
        form.SetPrintEnabled(false);
        form.SetStatus(null, false);
        try
        {
            var result = await _printService.PrintServiceLabelAsync(PauseCodeLabel(pause, "button"));
            LogPrintPauseUi("print-code", "button", result.Success ? "ok" : "error", pause ? "pause" : "start");
            form.SetStatus(result.Success
                ? Messages.PrintPause.Sent
                : Messages.PrintPause.Failed(result.Error), !result.Success);
        }
        catch (Exception ex)
        {
            form.SetStatus(Messages.PrintPause.Failed(ex.Message), true);
        }
        finally
        {
            _pauseCodesPrinting = false;
            form.SetPrintEnabled(true);
        }
    }

    /// Prints the M bag code, then the L one if the first succeeded.
    private async Task<(bool Success, string Status)> PrintBagCodesAsync()
    {
        // When the M label fails, L is never attempted and M's error is what gets logged and
        // returned.
        var result = await _printService.PrintServiceLabelAsync(BagCodeLabel(true, "button"));
        if (result.Success)
            result = await _printService.PrintServiceLabelAsync(BagCodeLabel(false, "button"));
        LogPrintPauseUi("print-bags", "button", result.Success ? "ok" : "error");
        return (result.Success, result.Success
            ? Messages.PrintPause.Sent : Messages.PrintPause.Failed(result.Error));
    }

    private void SchedulePauseCodesAutoPrint()
    {
        var settings = _settingsService;
        // The saved state seen in this code moves from "pending" to "pause-done" to "done"; any
        // state other than "done" starts the background run, which is fire-and-forget and catches
        // its own exceptions.
        if (string.Equals(settings.PrintPauseCodesState, "done", StringComparison.Ordinal))
            return;
        _ = RunPauseCodesAutoPrintAsync();
    }

    /// Printed once after an update restart, and its separate pause/start
    /// state can resume from the second code if close follows the first job.
    private async Task RunPauseCodesAutoPrintAsync()
    {
        try
        {
            // Waits 15 s after startup before checking readiness.
            await Task.Delay(15_000);
            if (!await WaitPauseCodesReadyAsync()) return;
            // Only "pending" prints the pause code first. A run that resumes from "pause-done"
            // skips straight to the start code, and a 5 s gap separates the two codes.
            if (string.Equals(_settingsService.PrintPauseCodesState, "pending", StringComparison.Ordinal))
            {
                if (!await PrintAutoPauseCodeAsync(true)) return;
                await Task.Delay(5_000);
            }
            // A successful pause print has already moved the state to "pause-done", so this check
            // passes after it. The notice is shown only after the start code has succeeded.
            bool ok = string.Equals(_settingsService.PrintPauseCodesState, "pause-done", StringComparison.Ordinal)
                && await PrintAutoPauseCodeAsync(false);
            if (!ok)
                return;
            LogPrintPauseUi("auto-codes", "update", "printed", "printed");
            ShowPauseCodesNotice();
        }
        catch (Exception) { }
    }

    /// Waits for the extension without a limit; the other blockers time out
    /// instead of holding the once-only startup operation forever.
    private async Task<bool> WaitPauseCodesReadyAsync()
    {
        // 180 s deadline for blockers other than the extension. Returning false leaves the saved
        // state unchanged, so the next startup tries again.
        long deadline = Environment.TickCount64 + 180_000;
        string? logged = null;
        while (true)
        {
            var profile = _settingsService.Settings.SelectedProfile;
            // A profile without print pause, or auto print turned off, marks the codes done for
            // good instead of waiting.
            if (!IsPrintPauseProfile(profile) || !_printService.Settings.AutoPrint)
            {
                SetPauseCodesState("done", "skip", !IsPrintPauseProfile(profile)
                    ? ErrorSourceProfile : "autoprint-off");
                return false;
            }
            var unavailable = PauseCodesNotReady(profile);
            if (unavailable == null)
                return true;
            if (unavailable == "extension")
            {
                // The extension branch pushes the deadline forward on every pass, so it can wait
                // indefinitely; it is logged only the first time it is seen.
                deadline = Environment.TickCount64 + 180_000;
                if (logged != unavailable)
                    LogPrintPauseUi("auto-codes", "update", "wait", unavailable);
                logged = unavailable;
            }
            else if (Environment.TickCount64 > deadline)
            {
                LogPrintPauseUi("auto-codes", "update", "wait", unavailable);
                return false;
            }
            // Readiness is polled once a second.
            await Task.Delay(1_000);
        }
    }

    private async Task<bool> PrintAutoPauseCodeAsync(bool pause)
    {
        string before = pause ? "pending" : "pause-done";
        string after = pause ? "pause-done" : "done";
        string which = pause ? "pause" : "start";
        var job = _printService.PrintServiceLabelAsync(PauseCodeLabel(pause, "auto-update"));
        // queued is true when the job is still running after 60 s. The state then advances at
        // once, so a close during a long job does not print the code again; if the job later
        // fails, the state is rolled back to its previous value.
        bool queued = job != await Task.WhenAny(job, Task.Delay(60_000));
        if (queued) SetPauseCodesState(after, "queued", which);
        var result = await job;
        if (result.Success)
        {
            // A job that finished within 60 s records its state only on success; a quick failure
            // is logged and the state is left unchanged.
            if (!queued) SetPauseCodesState(after, "sent", which);
            return true;
        }
        if (queued) SetPauseCodesState(before, "error", which + ":" + DiagLog.Truncate(result.Error, 120));
        else LogPrintPauseUi("auto-codes", "update", "error", which + ":" + DiagLog.Truncate(result.Error, 120));
        return false;
    }

    private string? PauseCodesNotReady(ProfileType profile)
    {
        // Check order decides which blocker is reported. "extension" comes first because the wait
        // loop treats it specially and suspends the deadline for it.
        if ((profile is ProfileType.Ozon or ProfileType.YandexMarket or ProfileType.Avito)
            && _ozonMonitorService?.ExtensionSupportsPrintPause() != true)
            return "extension";
        if (string.IsNullOrWhiteSpace(_printService.Settings.PrinterName)) return ErrorSourcePrinter;
        // Startup codes are a printing operation and need a license.
        if (!_licenseService.Snapshot.State.IsLicensed || !_printService.IsLicensed)
            return ErrorSourceLicense;
        if (_licenseGateActive) return "license-window";
        if (_updateService?.IsUpdateRequired == true) return "update";
        // A non-empty print queue also blocks; null means every check passed.
        return _printService.QueuedJobs > 0 ? "queue" : null;
    }

    private void SetPauseCodesState(string state, string result, string? detail)
    {
        // Saved immediately, so a restart resumes from the step just recorded.
        _settingsService.SetPrintPauseCodesState(state);
        SaveSettings();
        LogPrintPauseUi("auto-codes", "update", result, detail);
    }

    private void ShowPauseCodesNotice()
    {
        if (PrintPauseNoticeBar == null) return;
        PrintPauseNoticeBar.Message = Messages.PrintPause.AutoPrinted;
        PrintPauseNoticeBar.IsOpen = true;
        if (_pauseNoticeTimer == null)
        {
            _pauseNoticeTimer = _ui.CreateTimer();
            // The one-shot 60 s timer closes the bar; Stop followed by Start gives a repeated
            // notice a full new minute.
            _pauseNoticeTimer.Interval = TimeSpan.FromMilliseconds(60_000);
            _pauseNoticeTimer.IsRepeating = false;
            _pauseNoticeTimer.Tick += (_, _) => PrintPauseNoticeBar.IsOpen = false;
        }
        _pauseNoticeTimer.Stop();
        _pauseNoticeTimer.Start();
    }
    private void InitRatePrompt()
    {
        try
        {
            // An expired prompt clears its mark and is saved before the Done check, so an
            // expired-and-done state is still persisted.
            var rate = _settingsService.Settings.RatePrompt;
            if (RatePrompt.Expire(rate))
            {
                RatePromptMark.Write(null);
                TrySaveRateState(_settingsService.Save);
                LogRatePrompt("expired", ExtensionStore.None, null);
            }
            if (rate.Done)
                return;
            // _rateCounting is an int written with Volatile because OnRateLabelSent reads it on
            // the print thread.
            Volatile.Write(ref _rateCounting, RatePrompt.IsCounting(rate) ? 1 : 0);
            // The delegate is kept in a field so the same instance can be unsubscribed later.
            _rateLabelHook = OnRateLabelSent;
            _printService.LabelSentToPrinter += _rateLabelHook;
            PrintPause.Changed += RatePrompt_PauseChanged;
            // Each bar's callback token is stored with its bar so the registration can be removed
            // later. Opening or closing any of these bars re-evaluates the prompt.
            foreach (var bar in new[] { PrintPauseNoticeBar, TrialReminderBar, ExtraSourceHintBar })
                _rateBarWatch.Add((bar, bar.RegisterPropertyChangedCallback(
                    InfoBar.IsOpenProperty,
                    (_, _) => EvaluateRatePrompt(false))));
            _rateTimer = _ui.CreateTimer();
            _rateTimer.Interval = TimeSpan.FromMilliseconds(5_000);
            _rateTimer.IsRepeating = true;
            // The repeating 5 s tick evaluates with true, while event-driven checks pass false.
            _rateTimer.Tick += (_, _) => EvaluateRatePrompt(true);
            _rateTimer.Start();
            Closed += (_, _) => StopRatePrompt();
        }
        catch (Exception) { }
    }
    // Called from the print path; counting is queued to the UI thread.
    private void OnRateLabelSent(string source)
    {
        try
        {
            // Cheap checks run on the calling thread, so nothing is queued while counting is off
            // or when the source does not count.
            if (Volatile.Read(ref _rateCounting) == 0 || !RatePrompt.CountsLabel(source)) return;
            _ui.TryEnqueue(CountRateLabel);
        }
        catch (Exception) { }
    }

    // Counts a sent label, stops counting when the prompt no longer needs it,
    // and saves the settings when the rate state asks for it.
    private void CountRateLabel()
    {
        try
        {
            var rate = _settingsService.Settings.RatePrompt;
            bool counted = RatePrompt.NoteLabel(rate);
            // Once the prompt stops counting, the flag is cleared so later labels are not
            // dispatched at all.
            if (!RatePrompt.IsCounting(rate))
                Volatile.Write(ref _rateCounting, 0);
            // Settings are saved only when a label was actually counted and the rate state asks
            // for a save.
            if (counted && RatePrompt.SaveAfterLabel(rate))
                SaveSettings();
        }
        catch (Exception) { }
    }

    // A pause change re-evaluates the prompt on the UI thread.
    private void RatePrompt_PauseChanged(object? sender, PrintPauseChange change)
        => _ui.TryEnqueue(() => EvaluateRatePrompt(false));
}
