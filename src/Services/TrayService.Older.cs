/*
 * Puts an icon with a context menu in the notification area, and each menu command calls into the
 * main window to start or stop capture, show settings or close the window to exit. UpdateState
 * enables the capture commands from the capture and license flags. RefreshLanguage rereads the
 * localized texts and uses the visibility UpdateState left on the license warning to decide
 * whether to restore tooltips. Print errors appear as balloon tips, limited by a cooldown. Dispose
 * hides the icon before releasing the icon, the menu and the NotifyIcon.
 */
using System;
using System.IO;
using System.Windows.Forms;
using pridevio.Helpers;
using pridevio.Helpers.Messages;
using UiMessages = pridevio.Helpers.Messages.UiService;

namespace pridevio.Services;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _startItem;
    private readonly ToolStripMenuItem _stopItem;
    private readonly ToolStripMenuItem _licenseWarningItem;
    private readonly ToolStripMenuItem _settingsItem;
    private readonly ToolStripMenuItem _exitItem;
    private readonly MainWindow _window;
    /// <summary>
    /// Tick count when the last print-error balloon was shown; zero means none has been shown yet.
    /// </summary>
    private long _lastPrintErrorNotificationTicks;

    public TrayService(MainWindow window)
    {
        _window = window;
        _tray = new NotifyIcon
        {
            Visible = true,
            Text = "Numberries"
        };

        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.ico");
        // If the icon file is missing, the tray keeps no icon instead of throwing.
        if (File.Exists(iconPath))
        {
            _tray.Icon = new System.Drawing.Icon(iconPath);
        }

        ContextMenuStrip menu = new();
        _licenseWarningItem = new ToolStripMenuItem(UiMessages.RequiresLicense)
        {
            Enabled = false,
            ForeColor = System.Drawing.Color.OrangeRed
        };
        _startItem = new ToolStripMenuItem(UiMessages.Start, null, (_, _) => _window.StartCaptureFromTray());
        _stopItem = new ToolStripMenuItem(UiMessages.Stop, null, (_, _) => _window.StopCaptureFromTray());
        _settingsItem = new ToolStripMenuItem(UiMessages.Settings, null, (_, _) => _window.ShowFromTray());
        ToolStripSeparator separator = new();
        _exitItem = new ToolStripMenuItem(UiMessages.Exit, null, (_, _) => ExitApplication());

        menu.Items.AddRange(
        [
            _licenseWarningItem,
            _startItem,
            _stopItem,
            _settingsItem,
            separator,
            _exitItem
        ]);

        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => _window.ShowFromTray();

        // Stays hidden until UpdateState reports an unlicensed state.
        _licenseWarningItem.Visible = false;
    }

    public void UpdateState(bool isCapturing, bool isLicensed = true)
    {
        _licenseWarningItem.Visible = !isLicensed;

        // Without a license, both capture commands are disabled whatever isCapturing says, and the
        // warning becomes their tooltip; with a license, exactly one of Start and Stop is enabled.
        if (!isLicensed)
        {
            _startItem.Enabled = false;
            _stopItem.Enabled = false;
            _startItem.ToolTipText = UiMessages.RequiresLicense;
            _stopItem.ToolTipText = UiMessages.RequiresLicense;
        }
        else
        {
            _startItem.Enabled = !isCapturing;
            _stopItem.Enabled = isCapturing;
            _startItem.ToolTipText = null;
            _stopItem.ToolTipText = null;
        }
    }

    public void RefreshLanguage()
    {
        _licenseWarningItem.Text = UiMessages.RequiresLicense;
        _startItem.Text = UiMessages.Start;
        _stopItem.Text = UiMessages.Stop;
        _settingsItem.Text = UiMessages.Settings;
        _exitItem.Text = UiMessages.Exit;

        // The warning's visibility stands in for the license state, so the tooltips come back in
        // the new language only when unlicensed.
        if (_licenseWarningItem.Visible)
        {
            _startItem.ToolTipText = UiMessages.RequiresLicense;
            _stopItem.ToolTipText = UiMessages.RequiresLicense;
        }
    }

    public void ShowPrintError(string text)
    {
        long now = Environment.TickCount64;
        // If the cooldown were 30 seconds, a balloon at 5,000 ms would block another at 20,000 ms,
        // and the next would show at 35,000 ms or later.
        if (_lastPrintErrorNotificationTicks != 0
            && now - _lastPrintErrorNotificationTicks < Constants.Printing.PrintErrorTrayNotificationCooldown.TotalMilliseconds)
        {
            return;
        }

        // The time is recorded before the attempt, so a balloon that fails to show still starts
        // the cooldown.
        _lastPrintErrorNotificationTicks = now;

        try
        {
            // The 10000 is the requested display timeout in milliseconds.
            _tray.ShowBalloonTip(10000, "Numberries", text, ToolTipIcon.Error);
        }
        catch (Exception)
        {
            // Notification shell integration can be unavailable in restricted environments.
        }
    }

    public void HideWindow()
    {
        _window.Hide();
    }

    public void ShowWindow()
    {
        _window.BringToForeground();
    }

    private void ExitApplication()
    {
        _window.Close();
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the notification area first.
        _tray.Visible = false;
        _tray.Icon?.Dispose();
        _tray.ContextMenuStrip?.Dispose();
        _tray.Dispose();
    }
}
