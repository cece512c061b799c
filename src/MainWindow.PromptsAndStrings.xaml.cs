/*
 * Drives several parts of the main window through private fields shared across this partial class.
 * It covers a prompt asking users to rate the browser extension, the single error line under the
 * status text, trial-period notices, and string lookups that follow the interface language.
 * Outside callers re-evaluate the rate prompt through EvaluateRatePrompt; it opens only after two
 * calm checks in a row, and StopRatePrompt tears it down once answered. Every status-error source
 * goes through CurrentStatusError, which picks one by priority; UpdateStatusErrorLine renders it
 * and also drives the printer recheck timer. All text goes through GetString, whose cached
 * resource context and keyword arrays SetResourceLanguage drops on a language switch.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.Win32;
using pridevio.Helpers;
using pridevio.Licensing;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.Usage;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.System;
using WinRT.Interop;


namespace pridevio;

public sealed partial class MainWindow : Window
{
    // === Просьба оценить расширение браузера =========================================

    private RatePromptContext RateContext()
    {
        // The bridge counts as present when either the bridge profile is selected or
        // HasBrowserExtras is on; with no monitor service the store falls back to None.
        bool bridge = IsBridgeProfile() || HasBrowserExtras();
        ExtensionStore ozonStore = _ozonMonitorService?.GetOnlineStoreExtension() ?? ExtensionStore.None;
        bool licensed = _isLicensed;
        bool gateActive = _licenseGateActive;
        bool block = IsOperationLocked || _updateDialogShowing;
        bool pause = PrintPause.IsPaused;
        // Any other open notice bar, or a visible status error line, counts as a hint that
        // competes with the rate prompt.
        bool hint = PrintPauseNoticeBar.IsOpen || TrialReminderBar.IsOpen || ExtraSourceHintBar.IsOpen
            || (StatusErrorBar is { } err && err.Visibility == Visibility.Visible);
        // Content or its XamlRoot can be null before the window is built; in that case no dialog
        // is reported open.
        XamlRoot root = Content?.XamlRoot;
        bool dialog = root is not null && IsContentDialogOpen(root);
        bool visible = IsRateWindowOnScreen();
        return new RatePromptContext(bridge, ozonStore, licensed, gateActive, block, pause, hint, dialog, visible);
    }

    /// <summary>
    /// Reports the window as on screen only when its AppWindow exists and is visible, and the
    /// native handle is non-zero and not minimized (IsIconic); any failure while querying counts as
    /// off screen, so the prompt stays hidden.
    /// </summary>
    private bool IsRateWindowOnScreen()
    {
        try
        {
            AppWindow window = GetAppWindow();
            if (window is null || !window.IsVisible)
                return false;
            IntPtr hwnd = WindowNative.GetWindowHandle(this);
            return hwnd != IntPtr.Zero && !IsIconic(hwnd);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RatePrompt] состояние окна не определено: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Called repeatedly to decide whether the rate bar opens, stays or closes; with mayShow false
    /// a check can still close the bar or reset the calm counter but never opens it. Example: with
    /// 45 labels and no blocker, the first call with mayShow raises _rateCalmChecks to 1 and shows
    /// nothing, and the second raises it to 2 and shows the bar. Any blocker resets the counter to
    /// 0, as does a count under 30 while the bar is closed.
    /// </summary>
    private void EvaluateRatePrompt(bool mayShow)
    {
        try
        {
            // Nothing is decided until settings exist and startup initialization has finished.
            if (RatePromptBar is null || _settingsService is null || _isInitializing)
                return;
            RatePromptSettings state = _settingsService.Settings.RatePrompt;
            // An answered prompt also unhooks the timer, the label hook and the bar watchers, so
            // no later call reopens it.
            if (state.Done)
            {
                StopRatePrompt();
                return;
            }
            // Below 30 labels the prompt is not due yet; an already open bar is still checked
            // further down, so blockers can close it.
            if (state.Labels < 30 && !RatePromptBar.IsOpen)
            {
                _rateCalmChecks = 0;
                return;
            }
            RatePromptContext context = RateContext();
            // Blocker returns null when nothing stands in the way, otherwise a reason string.
            string blocker = RatePrompt.Blocker(state, context);
            if (blocker is not null)
            {
                _rateCalmChecks = 0;
                // A blocker of "hidden" leaves an already open bar in place; every other blocker
                // closes it.
                if (RatePromptBar.IsOpen && blocker != "hidden")
                    CloseRateBar();
                return;
            }
            // The store is refreshed on each calm check, even while the bar stays open, so the
            // button and the log use the latest value.
            _rateStore = context.Store;
            // Показ — только после второй спокойной проверки подряд
            if (!RatePromptBar.IsOpen && mayShow && ++_rateCalmChecks >= 2)
                ShowRatePrompt(state);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RatePrompt] ошибка плашки: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the bar on every call, but the showing is counted and logged only once per session;
    /// settings are saved only when NoteShown reports a change to the persisted state.
    /// </summary>
    private void ShowRatePrompt(RatePromptSettings state)
    {
        UpdateRatePromptTexts();
        RatePromptBar.Visibility = Visibility.Visible;
        RatePromptBar.IsOpen = true;
        ScheduleAutoFitHeight();
        if (_rateShownThisSession)
            return;
        _rateShownThisSession = true;
        if (RatePrompt.NoteShown(state))
            TrySaveRateState(SaveSettings);
        LogRatePrompt("shown", _rateStore, via: null);
    }

    /// <summary>
    /// Runs a save so that a failure only reaches debug output and never escapes into the UI
    /// handlers that call it.
    /// </summary>
    private static void TrySaveRateState(Action save)
    {
        try
        {
            save();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RatePrompt] состояние не сохранено: {ex.Message}");
        }
    }

    // Узкое окно — короткая формулировка; true, если текст плашки сменился
    private bool UpdateRatePromptTexts()
    {
        if (RatePromptBar is null || MainGrid is null)
            return false;
        // The width is read from MainGrid: at 720 or more the full wording is used, so 719.5
        // already falls to the short one.
        string key = MainGrid.ActualWidth >= 720 ? "MainWindow_RatePrompt" : "MainWindow_RatePromptShort";
        string message = GetString(key);
        // The ordinal comparison avoids reassigning an unchanged Message, so the return value
        // reports a real wording switch.
        bool changed = !string.Equals(RatePromptBar.Message, message, StringComparison.Ordinal);
        if (changed)
            RatePromptBar.Message = message;
        RatePromptButtonText.Text = GetString("MainWindow_RatePromptButton");
        // The button's accessible name follows its visible text, including after a language
        // switch.
        AutomationProperties.SetName(RatePromptButton, RatePromptButtonText.Text);
        return changed;
    }

    private void RatePromptBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Reacts only while the bar is open and its width changed by at least one unit, and refits
        // only when the wording actually switched; height-only resizes therefore never start
        // another pass.
        if (RatePromptBar.IsOpen && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) >= 1
            && UpdateRatePromptTexts())
        {
            ScheduleAutoFitHeight(shrinkToContent: true);
        }
    }

    private async void RatePromptButton_Click(object sender, RoutedEventArgs e)
    {
        // With no detected store, the request falls back to ExtensionStore.Chrome and its reviews
        // URL.
        ExtensionStore store = _rateStore != ExtensionStore.None ? _rateStore : ExtensionStore.Chrome;
        var request = new OzonExtensionRateRequest(store, OzonExtensionDistributionInfo.ReviewsUrl(store));
        // FinishRatePrompt runs before any await, so the bar is closed and the answer recorded
        // even if building the request or opening the page fails.
        FinishRatePrompt();
        try
        {
            if (_ozonMonitorService is { } bridge)
            {
                // The bridge builds the request off the UI thread; a null result keeps the
                // fallback request.
                OzonExtensionRateRequest fromBridge = await Task.Run(() => bridge.CreateRateRequest(store));
                request = fromBridge ?? request;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RatePrompt] запрос из моста не собран: {ex.Message}");
        }
        try
        {
            // The via value tells the log whether a specific browser executable or the system
            // default handler opened the page.
            string via = OpenRatePage(request);
            LogRatePrompt("open", request.Store, via);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RatePrompt] страница расширения не открыта: {ex.Message}");
        }
    }

    // Страница отзывов открывается в браузере с профилем расширения — если он известен
    private static string OpenRatePage(OzonExtensionRateRequest request)
    {
        // With a known executable, the URL is passed as an argument, preceded by
        // --profile-directory when a profile is known, so the page opens in that profile.
        // UseShellExecute false starts the executable directly.
        if (!string.IsNullOrWhiteSpace(request.ExecutablePath))
        {
            try
            {
                ProcessStartInfo startInfo = new(request.ExecutablePath)
                {
                    UseShellExecute = false
                };
                if (!string.IsNullOrWhiteSpace(request.ProfileDirectory))
                    startInfo.ArgumentList.Add("--profile-directory=" + request.ProfileDirectory);
                startInfo.ArgumentList.Add(request.Url);
                using Process process = Process.Start(startInfo);
                return "browser";
            }
            catch (Exception ex)
            {
                // A failed launch falls through to the default URL opener instead of giving up.
                Debug.WriteLine($"[RatePrompt] запуск браузера не удался: {ex.Message}");
            }
        }
        OpenExternalUrl(request.Url);
        return "default";
    }

    // === Прочее ======================================================================

    private void CloseRateBar()
    {
        // Setting IsOpen to false raises Closed with a non-button reason, so RatePromptBar_Closed
        // only collapses and refits and does not treat it as a dismissal.
        RatePromptBar.IsOpen = false;
        RatePromptBar.Visibility = Visibility.Collapsed;
    }

    private void RatePromptBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        RatePromptBar.Visibility = Visibility.Collapsed;
        // Only the user's close button counts as an answer, and the dismissal is logged only when
        // FinishRatePrompt returns true, so a repeated close is not logged twice.
        if (args.Reason == InfoBarCloseReason.CloseButton)
        {
            ExtensionStore store = _rateStore;
            if (FinishRatePrompt())
                LogRatePrompt("dismiss", store);
        }
        ScheduleAutoFitHeight(shrinkToContent: true);  // плашка ушла: аккуратно сжимаем обратно
    }

    // Отвечено ⇒ плашка не возвращается; состояние сохраняется
    private bool FinishRatePrompt()
    {
        // Finish reports whether the state became answered, and only then is the mark written and
        // settings saved. StopRatePrompt runs in finally, so the timer and hooks are removed even
        // when saving throws.
        bool finished = false;
        try
        {
            finished = RatePrompt.Finish(_settingsService.Settings.RatePrompt);
            if (finished)
            {
                RatePromptMark.Write();
                TrySaveRateState(SaveSettings);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RatePrompt] состояние не обновлено: {ex.Message}");
        }
        finally
        {
            StopRatePrompt();
        }
        return finished;
    }

    private void StopRatePrompt()
    {
        // Undoes everything that drives re-evaluation. The counting flag is cleared with
        // Volatile.Write so other threads see the change; then the timer stops, the label and
        // pause handlers are detached, and each IsOpen callback is unregistered by its token.
        // Repeat calls only redo harmless steps, because the hook is nulled and the watch list
        // cleared.
        Volatile.Write(ref _rateCounting, 0);
        try
        {
            _rateTimer?.Stop();
            if (_rateLabelHook is not null)
            {
                _printService.LabelSentToPrinter -= _rateLabelHook;
                _rateLabelHook = null;
            }
            PrintPause.Changed -= RatePrompt_PauseChanged;
            foreach ((InfoBar bar, long token) in _rateBarWatch)
                bar.UnregisterPropertyChangedCallback(InfoBar.IsOpenProperty, token);
            _rateBarWatch.Clear();
            if (RatePromptBar?.IsOpen == true)
                CloseRateBar();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RatePrompt] остановка: {ex.Message}");
        }
    }

    private void LogRatePrompt(string action, ExtensionStore store, string via = null)
    {
        // The event is built only when diagnostics are enabled; labels and session come from the
        // persisted state, and via is added only when a page was opened.
        if (!DiagLog.Enabled)
            return;
        RatePromptSettings state = _settingsService.Settings.RatePrompt;
        var fields = new DiagFields()
            .Add("action", action)
            .Add("store", OzonExtensionDistributionInfo.StoreCode(store))
            .Add("labels", state.Labels)
            .Add("session", state.Shown);
        if (via is not null)
            fields.Add("via", via);
        DiagLog.Event("UI.RATE", fields);
    }

    // Полоса статуса: живой текст (Running/Paused/…) и строка ошибки с кнопкой «Установить»

    private void InitStatusLine()
    {
        if (StatusTextBlock is null || StatusErrorBar is null)
            return;
        // The raw status text stays collapsed; its changes are watched only to update the start
        // button's help text and the error line.
        StatusTextBlock.Visibility = Visibility.Collapsed;
        StatusTextBlock.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => OnStatusTextChanged());
        const double statusInset = 17;
        StatusErrorBar.Margin = new Thickness(statusInset, 0, statusInset, 0);

        // Both size and visibility changes of the error bar lead to height refits, so the window
        // follows the line appearing or disappearing.
        StatusErrorBar.SizeChanged += ContentPart_SizeChanged;
        StatusErrorBar.RegisterPropertyChangedCallback(
            UIElement.VisibilityProperty,
            (_, _) => FitHeightAfterContentChange());
        // An initial pass syncs the help text and the error line with whatever text is already
        // present.
        OnStatusTextChanged();
    }

    private void OnStatusTextChanged()
    {
        if (StartStopButton is not null)
            AutomationProperties.SetHelpText(StartStopButton, StatusTextBlock?.Text ?? string.Empty);
        UpdateStatusErrorLine();
    }

    // Временная ошибка в полосе статуса; ofInstall — её исправляет установка (кнопка «Установить»)
    private void SetTransientStatusError(string text, bool ofInstall = false)
    {
        // Null or whitespace clears the error, and the install flag can only be true while an
        // error is set; for example, SetTransientStatusError("", true) leaves both cleared.
        _transientStatusError = string.IsNullOrWhiteSpace(text) ? null : text;
        _transientStatusErrorOfInstall = ofInstall && _transientStatusError is not null;
        UpdateStatusErrorLine();
    }

    // Ошибка захвата попадает в полосу статуса только вне профилей WB и моста.
    // Когда ошибка снята, снимается и её отметка в полосе.
    private void CaptureService_ErrorChanged(object sender, string error)
    {
        if (error is not null)
        {
            // While IsWildberriesProfile or IsBridgeProfile is true, a capture error is ignored
            // entirely and not remembered.
            if (IsWildberriesProfile() || IsBridgeProfile())
                return;
            _captureErrorText = error;
            SetTransientStatusError(error);
            return;
        }
        // Clearing a capture error removes the transient error only if it is still the capture
        // text, so a newer error from another event is kept.
        if (_captureErrorText is not null
            && string.Equals(_transientStatusError, _captureErrorText, StringComparison.Ordinal))
        {
            SetTransientStatusError(null);
        }
        _captureErrorText = null;
    }

    private string LicenseErrorText()
    {
        // A null snapshot, or any kind not listed, falls to the generic license-required text.
        return _currentLicenseSnapshot?.State.Kind switch
        {
            LicenseStateKind.Expired => GetString("MainWindow_LicenseLostExpiredTitle"),
            LicenseStateKind.Revoked or LicenseStateKind.Invalid
                => GetString("MainWindow_LicenseLostRevokedTitle"),
            LicenseStateKind.NetworkError or LicenseStateKind.ServerError
                => GetString("MainWindow_LicenseWaitOffline"),
            _ => GetString("MainWindow_StatusRequiresLicense"),
        };
    }

    // Единственный источник ошибки в полосе статуса: текст и источник, проверки — по приоритету
    private (string Text, string Source)? CurrentStatusError()
    {
        if (_settingsService is null)
            return null;
        // The order of checks sets the priority: license, profile, printer, transient event error,
        // profile-specific monitor or capture errors, and the extra source last. For example, with
        // no printer selected the printer message wins even when a transient error is also set.
        if (!_isLicensed)
            return (LicenseErrorText(), ErrorSourceLicense);
        if (!IsProfileSelected())
            return (Messages.Profile.SelectRequiredStatus, ErrorSourceProfile);
        string printerName = _printService?.Settings.PrinterName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(printerName))
            return (Messages.Print.NoPrinterSelected, ErrorSourcePrinter);
        // Проблема относится к текущему принтеру
        if (_printerProblemKey is not null
            && string.Equals(_printerProblemPrinter, printerName, StringComparison.Ordinal))
        {
            return (Messages.Print.PrinterUnavailable(printerName), ErrorSourcePrinter);
        }
        if (_transientStatusError is { } transientError)
            return (transientError, ErrorSourceEvent);
        // Under IsWildberriesProfile, the extra browser source's error shows only when the monitor
        // reports none.
        if (IsWildberriesProfile())
        {
            if (_wbMonitorService?.GetBlockingErrorText() is { } monitorError)
                return (monitorError, ErrorSourceWb);
            // Дополнительный источник из браузера: его ошибка видна в той же строке
            if (HasBrowserExtras() && _ozonMonitorService?.GetBlockingErrorText() is { } extraError)
                return (extraError, ErrorSourceBridge);
        }
        else if (IsBridgeProfile())
        {
            if (_ozonMonitorService?.GetBlockingErrorText() is { } bridgeError)
                return (bridgeError, ErrorSourceBridge);
        }
        else if (!IsCaptureSupported)
            return (GetString("MainWindow_CaptureNotSupported"), ErrorSourceCapture);
        else if (_captureNotResumedNotice && !_captureService.IsCapturing)
            return (GetCaptureNotResumedText(), ErrorSourceCapture);
        // Every profile reaches the extra source check when its own checks found nothing.
        if (_extraSourceError is { } extraModeError)
            return (extraModeError, ErrorSourceExtra);
        return null;
    }

    private void StatusLineReady()
    {
        // Until this runs, UpdateStatusErrorLine returns at once, so errors gathered during
        // startup appear in a single pass.
        _statusLineReady = true;
        UpdateStatusErrorLine();
    }

    // Ошибка берётся из CurrentStatusError; вызывается при смене любого условия в UI-потоке
    private void UpdateStatusErrorLine()
    {
        if (!_statusLineReady || StatusErrorBar is null || StatusErrorText is null
            || InstallOzonExtensionButton is null)
        {
            return;
        }
        (string Text, string Source)? error = null;
        try
        {
            // A throwing source check is treated as no error, which hides the line instead of
            // failing the caller.
            error = CurrentStatusError();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[StatusLine] источник ошибки не определён: {ex.Message}");
        }
        string errorText = error?.Text;
        string errorSource = error?.Source;
        // Кнопка «Установить» — у ошибок, где установка и есть исправление
        bool installInfoError = _transientStatusErrorOfInstall
            && string.Equals(errorSource, ErrorSourceEvent, StringComparison.Ordinal);
        // && binds tighter than ||. The button shows when _installButtonWanted is set and the
        // error is a bridge error or an install-related event error. It also shows when
        // _extraInstallButtonWanted is set and the error is an extra-source error or an
        // install-related event error.
        bool showInstallButton =
            _installButtonWanted
                && (string.Equals(errorSource, ErrorSourceBridge, StringComparison.Ordinal) || installInfoError)
            || _extraInstallButtonWanted
                && (string.Equals(errorSource, ErrorSourceExtra, StringComparison.Ordinal) || installInfoError);
        InstallOzonExtensionButton.Visibility = showInstallButton ? Visibility.Visible : Visibility.Collapsed;
        InstallOzonExtensionButton.IsEnabled = showInstallButton;
        // The recheck timer is updated on every pass, before the unchanged check, because the
        // printer problem, license or running state can change without changing the shown text.
        UpdatePrinterRecheckTimer();
        // The update is skipped only when both text and source match; the same text from a new
        // source still refreshes the line and is logged.
        if (string.Equals(errorText, _shownStatusError, StringComparison.Ordinal)
            && string.Equals(errorSource, _shownStatusErrorSource, StringComparison.Ordinal))
        {
            return;
        }
        string oldSource = _shownStatusErrorSource;
        _shownStatusError = errorText;
        _shownStatusErrorSource = errorSource;
        StatusErrorText.Text = errorText ?? string.Empty;
        // Имя плашки для скринридера — текст ошибки
        AutomationProperties.SetName(StatusErrorBar, errorText ?? string.Empty);
        StatusErrorBar.Visibility = errorText is null ? Visibility.Collapsed : Visibility.Visible;
        // The announcement runs only when the shown text changes to a non-null value, so repeated
        // passes with the same error do not re-announce it.
        if (errorText is not null)
            AnnounceStatusError();

        // Logged only when the source changes: null to a source is "shown", one source to another
        // is "changed", and a source to null is "cleared", with the old source named.
        if (!string.Equals(oldSource, errorSource, StringComparison.Ordinal))
        {
            DiagLog.Event("UI.ERRLINE", new DiagFields()
                .Add("action", errorSource is null ? "cleared"
                    : oldSource is null ? "shown" : "changed")
                .Add("source", errorSource ?? oldSource ?? "-")
                .Add(ErrorSourceProfile,
                    DiagProfileCode(_settingsService?.Settings.SelectedProfile ?? (ProfileType)(-1))));
        }
    }

    private void AnnounceStatusError()
    {
        // Uses the element's existing automation peer or creates one, then raises a live-region
        // change so screen readers read the new error; failures only reach debug output.
        try { (FrameworkElementAutomationPeer.FromElement(StatusErrorText)
                ?? FrameworkElementAutomationPeer.CreatePeerForElement(StatusErrorText))
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged); }
        catch (Exception ex) { Debug.WriteLine($"[StatusLine] объявление ошибки: {ex.Message}"); }
    }

    // Запоминает проблему принтера, если её ключ из числа отображаемых в полосе статуса
    private void NotePrinterState(string statusKey, string printerName = null)
    {
        // A null key, or one outside s_printerProblemKeys, clears the problem. The problem is tied
        // to a printer name so CurrentStatusError shows it only while that printer stays selected;
        // without an explicit name, the current setting is used.
        _printerProblemKey = statusKey is not null && s_printerProblemKeys.Contains(statusKey)
            ? statusKey : null;
        _printerProblemPrinter = _printerProblemKey is null ? null : printerName ?? _printService?.Settings.PrinterName;
        UpdateStatusErrorLine();
    }

    // Проблемный принтер перепроверяется каждые 15 с, выбранный при работающем профиле — раз в 90 с
    private void UpdatePrinterRecheckTimer()
    {
        // Example: with a problem recorded the interval is 15000 ms. With no problem but a
        // license, a printer set and a running profile, it is 90000 ms. Otherwise it is 0, and the
        // timer stops.
        int intervalMs = _printerProblemKey is not null ? 15_000
            : _isLicensed && !string.IsNullOrWhiteSpace(_printService?.Settings.PrinterName) && IsActiveProfileRunning() ? 90_000
            : 0;
        if (intervalMs == 0)
        {
            _printerRecheckTimer?.Stop();
            return;
        }
        TimeSpan interval = TimeSpan.FromMilliseconds(intervalMs);
        if (_printerRecheckTimer is null)
        {
            // The timer is created once on the window's dispatcher queue, so ticks run on the UI
            // thread; exceptions from a tick are only logged.
            _printerRecheckTimer = DispatcherQueue.CreateTimer();
            _printerRecheckTimer.Interval = interval;
            _printerRecheckTimer.IsRepeating = true;
            _printerRecheckTimer.Tick += (_, _) =>
            {
                try { UpdatePrinterStatus(); }
                catch (Exception ex) { Debug.WriteLine($"[PrinterRecheckTimer] {ex.Message}"); }
            };
        }
        if (_printerRecheckTimer.Interval != interval)
        {
            // Stopping before the interval change restarts the count, and the running check below
            // starts the timer again.
            _printerRecheckTimer.Stop();
            _printerRecheckTimer.Interval = interval;
        }
        if (!_printerRecheckTimer.IsRunning)
            _printerRecheckTimer.Start();
    }

    // Пробный период: активный — срок в строке лицензии, закончившийся — красным с датой.
    // Напоминание (TrialReminderBar) показывается отдельно и запоминает показанный день.
    private void ApplyTrialNotice(LicenseSnapshot snapshot)
    {
        try
        {
            // The last shown day count is read from disk once per window and then kept in memory.
            if (!_trialShownLoaded)
            {
                _trialShownDaysLeft = TrialNotice.ReadShownDaysLeft(AppSettings.AppDataFolder);
                _trialShownLoaded = true;
            }
            TrialView view = TrialNotice.Evaluate(snapshot.License, snapshot.State.Kind,
                snapshot.State.ExpiresAt, DateTime.UtcNow, _trialShownDaysLeft);
            switch (view.Variant)
            {
                case TrialVariant.Active:
                    LicenseStatusText.Text = GetString("MainWindow_TrialStatus");
                    // Without an expiry date, the format still receives an empty second argument,
                    // so its placeholder renders empty.
                    LicenseExpiryText.Text = view.ExpiresAtUtc is DateTime expiresAt
                        ? FormatString("MainWindow_TrialDaysLeft_Format", view.DaysLeft, expiresAt.ToLocalTime())
                        : FormatString("MainWindow_TrialDaysLeft_Format", view.DaysLeft, string.Empty);
                    break;
                case TrialVariant.Ended:
                    // Missing app resources fall back to the current badge style and a plain red
                    // brush.
                    LicenseStatusBadge.Style = TryGetAppResource<Style>("CriticalIconInfoBadgeStyle")
                        ?? LicenseStatusBadge.Style;
                    LicenseStatusText.Text = GetString("MainWindow_TrialExpiredShort");
                    if (view.ExpiresAtUtc is DateTime endedAt)
                        LicenseExpiryText.Text = FormatString("MainWindow_TrialExpiredAt_Format", endedAt.ToLocalTime());
                    LicenseExpiryText.Foreground = TryGetAppResource<Brush>("ErrorBrush")
                        ?? new SolidColorBrush(Microsoft.UI.Colors.Red);
                    break;
            }
            if (view.ShowReminder)
            {
                TrialReminderBar.Message = FormatString("Trial_Reminder_Format", view.DaysLeft);
                TrialReminderPayButtonText.Text = TrialPayButtonText(snapshot.License);
                TrialReminderBar.IsOpen = true;
                // The shown day count is kept in memory and written to disk, and that value is
                // what Evaluate receives on the next pass.
                _trialShownDaysLeft = view.DaysLeft;
                TrialNotice.WriteShownDaysLeft(AppSettings.AppDataFolder, view.DaysLeft);
                LogDialog("trial-reminder", "shown",
                    view.DaysLeft.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (view.Variant != TrialVariant.Active || view.DaysLeft is < 1 or > 3)
            {
                TrialReminderBar.IsOpen = false;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[LicenseUI] Trial-плашки: {ex.Message}");
        }
    }

    // Закончившийся пробный период — свой вариант диалога потери лицензии
    private void ApplyTrialLossVariant(ContentDialog dialog, TextBlock body)
    {
        try
        {
            LicenseSnapshot snapshot = _currentLicenseSnapshot;
            if (snapshot is null)
                return;
            LicenseStateKind kind = snapshot.State.Kind;
            // Unlike ApplyTrialNotice, no remembered day count is passed, and the expiry falls
            // back to the license's own date when the state has none.
            TrialView view = TrialNotice.Evaluate(snapshot.License, kind,
                snapshot.State.ExpiresAt ?? snapshot.License?.ExpiresAt, DateTime.UtcNow, null);
            // Only an ended trial changes the dialog; otherwise it keeps its license-loss texts.
            if (view.Variant != TrialVariant.Ended)
                return;
            dialog.Title = GetString("Trial_ExpiredTitle");
            body.Text = GetString("Trial_ExpiredBody");
            dialog.PrimaryButtonText = TrialPayButtonText(snapshot.License);
            dialog.Resources["ContentDialogMaxWidth"] = 640d;
            LogDialog("license-conversion", "trial-variant", kind.ToString());
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[LicenseUI] Trial-вариант диалога: {ex.Message}");
        }
    }

    private static string TrialPayButtonText(License license)
    {
        return TrialNotice.PayButtonText(GetString("Trial_PayButton_Format"), CultureInfo.CurrentUICulture, license);
    }

    private void TrialReminderPayButton_Click(object sender, RoutedEventArgs e)
    {
        // The logged value is the remembered day count, or null when none is known.
        LogDialog("trial-reminder", "pay",
            _trialShownDaysLeft?.ToString(CultureInfo.InvariantCulture));
        OpenExternalUrl(SiteLinks.PaymentUrl());
    }

    /// <summary>
    /// The resource manager and the Resources subtree are created lazily once and, being static,
    /// shared across instances.
    /// </summary>
    private static ResourceManager ResourceManager => _resourceManager ??= new ResourceManager();

    private static ResourceMap ResourceMap => _resourceMap ??= ResourceManager.MainResourceMap.GetSubtree("Resources");

    /// <summary>
    /// The keyword arrays are cached for the current language; SetResourceLanguage nulls them, so
    /// the next read splits the new language's strings.
    /// </summary>
    private static string[] LicenseErrorKeywords => _licenseErrorKeywords ??= SplitKeywords("MainWindow_LicenseKeywords_Error");

    private static string[] LicenseWarningKeywords => _licenseWarningKeywords ??= SplitKeywords("MainWindow_LicenseKeywords_Warning");

    private static string[] LicenseInfoKeywords => _licenseInfoKeywords ??= SplitKeywords("MainWindow_LicenseKeywords_Info");

    // Захват экрана поддерживается начиная с Windows 10.0.19041
    private static bool IsCaptureSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

    private static ResourceContext GetOrCreateResourceContext()
    {
        // The context is built on first use with the current language qualifier and reused until
        // SetResourceLanguage clears it.
        if (_resourceContext == null)
        {
            _resourceContext = ResourceManager.CreateResourceContext();
            _resourceContext.QualifierValues["Language"] = _currentLanguageTag;
        }

        return _resourceContext;
    }

    private static void SetResourceLanguage(string languageTag)
    {
        // The tag is stored before the context is dropped, so the recreated context picks up the
        // new language.
        _currentLanguageTag = languageTag;
        UsageReporter.NoteLanguage(languageTag);
        _resourceContext = null;  // пересоздастся при следующем обращении
        Messages.SetLanguage(languageTag);

        // Культура UI-потока — для форматов дат и чисел в текстах приложения
        CultureInfo.CurrentUICulture = new CultureInfo(languageTag);

        // Язык пакета переопределяется; неудача не роняет приложение
        TrySetPrimaryLanguageOverride(languageTag);

        // Кэши ключевых слов пересоздадутся при следующем обращении — уже на новом языке
        _licenseErrorKeywords = null;
        _licenseWarningKeywords = null;
        _licenseInfoKeywords = null;
    }

    /// <summary>
    /// These debugger attributes keep a debugger from breaking on the exceptions this method
    /// handles itself.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerDisableUserUnhandledExceptions]
    private static void TrySetPrimaryLanguageOverride(string languageTag)
    {
        try
        {
            global::Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = languageTag;
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            // Язык пакета не переключён — приложение продолжает работу
            Debug.WriteLine($"[UI] Переключение языка пакета не удалось: {ex.Message}");
        }
#pragma warning disable CA1031 // Любая ошибка переключения языка не должна ронять приложение
        catch
        {
            Debug.WriteLine("[UI] Переключение языка пакета: неожиданный тип ошибки");
        }
#pragma warning restore CA1031
    }

    private static string GetString(string key)
    {
        // The lookup tries the plain key, then key + ".Text", and finally returns the key itself,
        // so a missing string shows its key instead of empty text. For example,
        // "Trial_Reminder_Format" is tried as is, then as "Trial_Reminder_Format.Text".
        return TryGetResource(key) ?? TryGetResource(key + ".Text") ?? key;
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerDisableUserUnhandledExceptions]
    private static string TryGetResource(string resourceKey)
    {
        string value = LookUpResource(resourceKey);
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        // A dotted key is retried with slashes, so "Foo.Text" becomes "Foo/Text"; empty results
        // count as missing at each step.
        if (resourceKey.Contains('.'))
        {
            value = LookUpResource(resourceKey.Replace('.', '/'));
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return null;
    }

    private static string FormatString(string key, params object[] args)
    {
        // Formats with the UI culture, so dates and numbers follow the chosen language; for a
        // missing key, the key itself serves as the format.
        return string.Format(CultureInfo.CurrentUICulture, GetString(key), args);
    }

    // Ресурс приложения нужного типа или null, если его нет или чтение не удалось
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerDisableUserUnhandledExceptions]
    private static T TryGetAppResource<T>(string key) where T : class
    {
        object value = default;
        try
        {
            // Returns null when there is no application or resources, when the key is missing, or
            // when the value has another type; any exception during the lookup also yields null.
            return Microsoft.UI.Xaml.Application.Current?.Resources?.TryGetValue(key, out value) == true
                ? value as T
                : null;
        }
        catch
        {
            return default;
        }
    }

    private static string[] SplitKeywords(string key)
    {
        // Keywords are separated by semicolons, trimmed, stripped of empty entries and lowercased
        // invariantly; for example, " Expired; ; Revoked" gives "expired" and "revoked". A missing
        // resource yields the lowercased key itself as the only keyword.
        return GetString(key).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => k.ToLowerInvariant())
            .ToArray();
    }

    /// <summary>
    /// These texts are looked up on every read, so they always follow the current language.
    /// </summary>
    private static string EnterLicenseKeyMessage => GetString("MainWindow_EnterLicenseKeyMessage");

    private static string LicenseActivatedTitle => GetString("MainWindow_LicenseActivatedTitle");

    private static string LicenseActivatedBody => GetString("MainWindow_LicenseActivatedBody");

}
