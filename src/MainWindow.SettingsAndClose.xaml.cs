/*
 * Handles the main window's setting toggles, hotkey preview and key-code mapping, settings saving,
 * close confirmation, session-end shutdown, tray hiding and diagnostic logging. A setting handler
 * first records the change with NoteSettingChange, then writes the new value and calls
 * SaveSettings. Every close passes through AppWindow_Closing. Session end, tray mode or an earlier
 * confirmation let the close through without asking; otherwise the close is deferred while a
 * dialog asks. _monitorTrigger is shared state: RunWithTrigger sets it for a while and
 * LogMonitorAction reads it.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using pridevio.Models;
using pridevio.Services;
using pridevio.Services.Usage;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Task = System.Threading.Tasks.Task;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using SizeInt32 = Windows.Graphics.SizeInt32;
using System.Runtime.InteropServices.WindowsRuntime;
using Application = Microsoft.UI.Xaml.Application;
using UI = Microsoft.UI;
using pridevio.Helpers;

namespace pridevio;

/// <summary>
/// 主窗口
/// </summary>
public sealed partial class MainWindow : Window
{
    private void PrintOzonQrToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // This runs before the initializing check, so dependent toggles stay in step even while
        // stored settings are being loaded into the controls.
        UpdateFilterToggleStates();

        // While controls are filled from stored settings, returning here keeps that from being
        // recorded as a user change and saved again.
        if (_isInitializing)
        {
            return;
        }

        // The comparison reads the stored value, so it must happen before the assignment below
        // overwrites it.
        NoteSettingChange(
            UsageRegistry.QrEnabled,
            _settingsService.Settings.PrintFilterSettings.PrintOzonQr,
            PrintOzonQrToggle.IsOn);

        _settingsService.Settings.PrintFilterSettings.PrintOzonQr = PrintOzonQrToggle.IsOn;
        SaveSettings();
    }

    /// <summary>
    /// 更新热键预览
    /// </summary>
    private void UpdateHotKeyPreview(
        TextBlock textBlock,
        bool ctrl,
        bool alt,
        bool shift,
        string key)
    {
        // With no key chosen, a prompt is shown instead of a preview made only of modifiers.
        if (string.IsNullOrEmpty(key))
        {
            textBlock.Text = GetString("HotkeyDialog_SelectKey");
            return;
        }

        // Modifiers are added in a fixed order, Ctrl, Alt, then Shift, each followed by "+". For
        // example, ctrl and shift with key "F5" give "Ctrl+Shift+F5" (using the localized names).
        var modifiers = "";
        if (ctrl)
        {
            modifiers += GetString("Hotkey_Ctrl") + "+";
        }

        if (alt)
        {
            modifiers += GetString("Hotkey_Alt") + "+";
        }

        if (shift)
        {
            modifiers += GetString("Hotkey_Shift") + "+";
        }

        var previewText = modifiers + key;
        textBlock.Text = FormatString("HotkeyDialog_Preview", previewText);
    }

    /// <summary>
    /// 获取键码
    /// </summary>
    private uint GetKeyCode(string keyName)
    {
        // F1 to F12 map to 0x70 to 0x7B. For example, "F5" gives 0x6F + 5 = 0x74. "F13" and "Fx"
        // fail this test and fall through to the checks below.
        if (keyName.StartsWith("F") && int.TryParse(keyName.Substring(1), out var fNum) && fNum >= 1 && fNum <= 12)
        {
            return (uint)(0x6F + fNum);
        }

        // Single digits map to 0x30 to 0x39. "10" fails the range check here and the length check
        // below, so it returns 0.
        if (int.TryParse(keyName, out var num) && num >= 0 && num <= 9)
        {
            return (uint)(0x30 + num);
        }

        // A single letter maps to the code of its uppercase character. For example, "q" gives 'Q'
        // = 0x51.
        if (keyName.Length == 1 && char.IsLetter(keyName[0]))
        {
            return (uint)char.ToUpper(keyName[0]);
        }

        // 0 is returned for any name that none of the rules above recognize.
        return 0;
    }

    /// <summary>
    /// 保存设置
    /// </summary>
    private void SaveSettings()
    {
        // Printer and capture state is copied into the settings only on Windows 10 build 19041 or
        // later. On older builds only the current settings object is written.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
        {
            _settingsService.UpdateFromServices(_printService, _captureService);
        }

        _settingsService.Save();
    }

    /// <summary>
    /// 显示错误消息
    /// </summary>
    private void ShowErrorMessage(string title, string message)
    {
        DialogHelper.ShowError(title, message, Content.XamlRoot);
    }

    private void OnSessionEnd(bool ending)
    {
        // false means the shutdown was called off, so later closes prompt as usual again.
        if (!ending)
        {
            _sessionEnding = false;
            return;
        }

        _sessionEnding = true;
        // Setting _closeConfirmed as well makes AppWindow_Closing skip the dialog if it is reached
        // anyway.
        _closeConfirmed = true;
        DiagLog.Event("APP.EXIT", "reason=session-end stage=requested");
        DiagSession.MarkCleanExit();
        // Failures while saving state are swallowed so that the window close is still queued.
        try
        {
            (Application.Current as App)?.SaveStateBeforeSessionEnd();
        }
        catch (Exception)
        {
        }
        // Close is posted through the _ui dispatcher queue. If _ui is null, nothing is closed
        // here.
        _ui?.TryEnqueue(() =>
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        });
    }

    private void SetupCloseConfirmation()
    {
        // If getting the AppWindow fails, the failure is swallowed and the window closes without a
        // prompt.
        try
        {
            var appWindow = GetAppWindow();
            if (appWindow != null)
            {
                appWindow.Closing += AppWindow_Closing;
            }
        }
        catch (Exception)
        {
        }
    }

    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_sessionEnding || Environment.HasShutdownStarted)
        {
            return;
        }

        // In tray mode this handler neither asks nor cancels.
        if (_settingsService.Settings.MinimizeToTrayOnClose)
        {
            return;
        }

        if (_closeConfirmed)
        {
            return;
        }

        // The close is cancelled while the dialog is awaited; a confirmed close closes the
        // window again, and _closeConfirmed lets that second close through.
        args.Cancel = true;
        // A close from the tray menu finds the window hidden: it is shown so the question is seen.
        if (!sender.IsVisible) BringToForeground();
        try
        {
            var message = GetString("CloseConfirm_Message");
            // The printing-specific message replaces the base one only when the base message has
            // no '[' or ']' and a print job is running.
            if (!message.Contains('[') && !message.Contains(']') && _printService.QueuedJobs > 0)
            {
                message = GetString("CloseConfirm_WithPrinting");
            }

            var confirmed = await DialogHelper.ShowConfirmationAsync(
                GetString("CloseConfirm_Title"),
                message,
                Content.XamlRoot,
                GetString("CloseConfirm_Confirm"),
                GetString("CloseConfirm_Cancel"));
            // A confirmed close closes the window again. The confirmation is recorded as a clean
            // exit.
            if (confirmed)
            {
                _closeConfirmed = true;
                DiagLog.Event("APP.EXIT", "reason=close-confirm stage=requested");
                DiagSession.MarkCleanExit();
                Close();
            }
        }
        catch (Exception)
        {
            // If the dialog cannot be shown, the window closes.
            _closeConfirmed = true;
            Close();
        }
    }

    private void SetupTrayIntegration()
    {
        var appWindow = GetAppWindow();
        if (appWindow != null)
        {
            // Every time the window changes and ends up minimized, it is hidden to the tray.
            // Nothing happens if the app has no TrayService.
            appWindow.Changed += (s, e) =>
            {
                if (appWindow.Presenter is OverlappedPresenter presenter)
                {
                    if (presenter.State == OverlappedPresenterState.Minimized)
                    {
                        (Application.Current as App)?.TrayService?.HideWindow();
                    }
                }
            };
        }
    }

    public void Hide()
    {
        GetAppWindow()?.Hide();
    }

    public void Show()
    {
        GetAppWindow()?.Show();
    }

    private void RunWithTrigger(string trigger, System.Action action)
    {
        // The previous trigger is restored in finally, even if the action throws, so nested calls
        // give back the outer trigger.
        var before = _monitorTrigger;
        _monitorTrigger = trigger;
        try { action(); }
        finally { _monitorTrigger = before; }
    }

    private static string DiagProfileCode(ProfileType profile) => DiagLog.ProfileCode(profile);

    private void LogMonitorAction(string action, string what, string result)
    {
        if (!DiagLog.Enabled)
        {
            return;
        }
        // The trigger recorded here is the one set by the RunWithTrigger call around this action,
        // if there is one.
        DiagLog.Event("UI.MONITOR",
            new DiagFields().Add("action", action).Add("what", what)
                .Add(ErrorSourceProfile, DiagProfileCode(_settingsService.Settings.SelectedProfile)).Add("trigger", _monitorTrigger)
                .Add("result", result));
    }

    /// <summary>仅在值真正变化时登记 touched，并在有 diag 名称时记录日志。</summary>
    private void NoteSettingChange<T>(UsageSetting key, T oldValue, T newValue)
    {
        // An unchanged value leaves the setting neither marked touched nor logged.
        if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
        {
            return;
        }

        UsageTouched.Note(_settingsService.Settings, key);
        if (key.DiagName is not null)
        {
            LogSettingChange(key.DiagName, oldValue, newValue);
        }
    }

    /// <summary>热键：touched 比较 HotKeyText，diag 日志沿用显示文本格式。</summary>
    private void NoteHotKeyChange(UsageSetting key, HotKeyInfo? oldKey, HotKeyInfo? newKey)
    {
        // Touched is judged by ordinal comparison of HotKeyText. Logging is always attempted, but
        // LogSettingChange drops it when the two display texts are equal.
        if (!string.Equals(UsageRegistry.HotKeyText(oldKey), UsageRegistry.HotKeyText(newKey), StringComparison.Ordinal))
        {
            UsageTouched.Note(_settingsService.Settings, key);
        }
        if (key.DiagName is not null)
        {
            LogSettingChange(key.DiagName, GetHotKeyDisplayText(oldKey), GetHotKeyDisplayText(newKey));
        }
    }

    /// <summary>只在设置的值真变化时记一条。</summary>
    private static void LogSettingChange<T>(string name, T oldValue, T newValue)
    {
        if (!DiagLog.Enabled || EqualityComparer<T>.Default.Equals(oldValue, newValue))
        {
            return;
        }
        DiagLog.Event("UI.SETTING",
            new DiagFields().Add("name", name).Add("old", FormatSettingValue(oldValue)).Add("new", FormatSettingValue(newValue)));
    }

    /// <summary>记录自定义尺寸：文本与上次记录及配置均不同时才记一条。</summary>
    private void LogCustomSizeChange()
    {
        if (!DiagLog.Enabled)
        {
            return;
        }
        // For example, boxes showing 58 and 40 give "58x40". This is logged once, and not at all
        // if it equals the configured size. Both dimensions are logged under the label-width name.
        var text = WidthNumberBox.Text + "x" + HeightNumberBox.Text;
        var configured = $"{_printService.Settings.LabelWidthMm}x{_printService.Settings.LabelHeightMm}";
        if (text == _lastLoggedCustomSize || text == configured)
        {
            return;
        }
        _lastLoggedCustomSize = text;
        LogSettingChange(UsageRegistry.LabelWidth.DiagName!, configured, text);
    }

    private static void LogDialog(string dialog, string action, string? detail = null)
    {
        if (!DiagLog.Enabled)
        {
            return;
        }
        DiagLog.Event("UI.DIALOG", new DiagFields().Add("dialog", dialog).Add("action", action).Add("detail", detail));
    }

    private static T? FindDescendant<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        // The search is depth-first: each child is tested before its own subtree. The first
        // element matching both type and Name is returned, or null if there is none.
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed && typed.Name == name)
            {
                return typed;
            }
            var found = FindDescendant<T>(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
