/*
 * Owns the notification-area icon and its context menu for the main window. Menu items and a
 * double-click forward to MainWindow methods, while the window calls back through UpdateState,
 * RefreshLanguage, SetPrintPause and ShowPrintError to keep the menu, tooltip and icon in step
 * with capture, licence and print-pause state. The paused icon is drawn once from the normal icon
 * and reused. Dispose hides the icon and releases the icons and the menu.
 */
using static pridevio.Helpers.Constants;
using static pridevio.Helpers.Messages;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace pridevio.Services;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _startItem;
    private readonly ToolStripMenuItem _stopItem;
    private readonly ToolStripMenuItem _licenseWarningItem;
    private readonly ToolStripMenuItem _settingsItem;
    private readonly ToolStripMenuItem _exitItem;
    private readonly ToolStripMenuItem _printPauseItem;
    private readonly MainWindow _window;
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, of the last shown error balloon; 0 means no
    /// balloon has been shown yet.
    /// </summary>
    private long _lastPrintErrorNotificationTicks;
    /// <summary>
    /// Null when the logo file is missing; the tray then has no image and the paused icon is only
    /// the badge.
    /// </summary>
    private Icon? _normalIcon;
    private Icon? _pausedIcon;
    /// <summary>
    /// Remembered so RefreshLanguage can reapply the pause tooltip in the new language.
    /// </summary>
    private bool _printPaused;

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr handle);

    public TrayService(MainWindow window)
    {
        _window = window;
        _tray = new NotifyIcon
        {
            Visible = true,
            Text = "Welnozo",
        };

        // Loaded from the Assets folder next to the executable, and a missing file is not treated
        // as an error.
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.ico");
        if (File.Exists(icon))
        {
            _tray.Icon = new Icon(icon);
            _normalIcon = _tray.Icon;
        }

        var menu = new ContextMenuStrip();
        // Disabled so it works as a visible notice rather than a command; it stays hidden until
        // UpdateState reports no licence.
        _licenseWarningItem = new ToolStripMenuItem(UiService.RequiresLicense)
        {
            Enabled = false,
            ForeColor = System.Drawing.Color.OrangeRed,
        };
        _startItem = new ToolStripMenuItem(UiService.Start, null, (_, _) => _window.StartCaptureFromTray());
        _stopItem = new ToolStripMenuItem(UiService.Stop, null, (_, _) => _window.StopCaptureFromTray());
        // Hidden until SetPrintPause(true) shows it.
        _printPauseItem = new ToolStripMenuItem(Helpers.Messages.PrintPause.TrayStart, null, (_, _) => _window.ResumePrintPauseFromTray()) { Visible = false };
        _settingsItem = new ToolStripMenuItem(UiService.Settings, null, (_, _) => _window.ShowFromTray());
        var separator = new ToolStripSeparator();
        _exitItem = new ToolStripMenuItem(UiService.Exit, null, (_, _) => ExitApplication());

        // Items appear in this order, so the licence notice and the resume item sit above the
        // capture commands.
        menu.Items.AddRange(new ToolStripItem[] { _licenseWarningItem, _printPauseItem, _startItem, _stopItem, _settingsItem, separator, _exitItem });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => _window.ShowFromTray();
        _licenseWarningItem.Visible = false;
    }

    public void UpdateState(bool isCapturing, bool isLicensed = true)
    {
        _licenseWarningItem.Visible = !isLicensed;
        // Without a licence both commands are disabled whatever the capture state, and their
        // tooltips say why.
        if (!isLicensed)
        {
            _startItem.Enabled = false;
            _stopItem.Enabled = false;
            _startItem.ToolTipText = UiService.RequiresLicense;
            _stopItem.ToolTipText = UiService.RequiresLicense;
        }
        else
        {
            // With a licence only one of Start and Stop is enabled: while capturing only Stop,
            // otherwise only Start.
            _startItem.Enabled = !isCapturing;
            _stopItem.Enabled = isCapturing;
            _startItem.ToolTipText = null;
            _stopItem.ToolTipText = null;
        }
    }

    public void RefreshLanguage()
    {
        _licenseWarningItem.Text = UiService.RequiresLicense;
        _startItem.Text = UiService.Start;
        _stopItem.Text = UiService.Stop;
        _settingsItem.Text = UiService.Settings;
        _exitItem.Text = UiService.Exit;
        _printPauseItem.Text = Helpers.Messages.PrintPause.TrayStart;
        // Reapplying the current pause state refreshes the tray tooltip, which the item updates
        // above do not cover.
        SetPrintPause(_printPaused);

        if (_licenseWarningItem.Visible)
        {
            _startItem.ToolTipText = UiService.RequiresLicense;
            _stopItem.ToolTipText = UiService.RequiresLicense;
        }
    }

    public void ShowPrintError(string text)
    {
        var now = Environment.TickCount64;
        // The first error always shows. Example: with a 60 s cooldown, errors at 0 s, 30 s and 70
        // s give balloons at 0 s and 70 s only.
        if (_lastPrintErrorNotificationTicks != 0 &&
            now - _lastPrintErrorNotificationTicks < Printing.PrintErrorTrayNotificationCooldown.TotalMilliseconds)
        {
            return;
        }

        // The timestamp is set before showing, so a balloon that throws still starts the cooldown.
        _lastPrintErrorNotificationTicks = now;

        try
        {
            _tray.ShowBalloonTip(
                10000,
                "Welnozo",
                text,
                ToolTipIcon.Error);
        }
        catch (Exception)
        {
            // Tray balloons are best-effort UI hints.
        }
    }

    public void SetPrintPause(bool paused)
    {
        _printPaused = paused;
        try
        {
            _printPauseItem.Visible = paused;
            _tray.Text = paused ? Helpers.Messages.PrintPause.TrayTooltip : "Welnozo";
            // Built on the first pause only; if building fails it stays null and is retried on the
            // next pause, with the normal icon shown meanwhile.
            if (paused && _pausedIcon == null)
            {
                _pausedIcon = BuildPausedIcon(_normalIcon);
            }

            var icon = paused ? _pausedIcon ?? _normalIcon : _normalIcon;
            // Skipping an identical assignment leaves the tray image untouched when the state
            // change does not alter the icon.
            if (icon is not null && !ReferenceEquals(_tray.Icon, icon))
            {
                _tray.Icon = icon;
            }
        }
        catch (Exception)
        {
        }
    }

    private static Icon? BuildPausedIcon(Icon? normal)
    {
        try
        {
            // Draws a 32×32 image: the normal icon scaled to fill it, then a circle in the
            // lower-right corner spanning 13–31 px holding two 3×10 px bars.
            using var bitmap = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.Transparent);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (normal is not null)
                {
                    using var small = new Icon(normal, 32, 32);
                    graphics.DrawIcon(small, new System.Drawing.Rectangle(0, 0, 32, 32));
                }

                using var badge = new SolidBrush(System.Drawing.Color.FromArgb(255, 200, 61));
                using var border = new Pen(System.Drawing.Color.FromArgb(120, 80, 0), 1.5f);
                graphics.FillEllipse(badge, 13, 13, 18, 18);
                graphics.DrawEllipse(border, 13, 13, 18, 18);
                using var bar = new SolidBrush(System.Drawing.Color.FromArgb(26, 26, 26));
                graphics.FillRectangle(bar, 18, 17, 3, 10);
                graphics.FillRectangle(bar, 23, 17, 3, 10);
            }

            // GetHicon creates an unmanaged icon handle; the clone does not depend on it, so the
            // handle is destroyed straight away in the finally block.
            var handle = bitmap.GetHicon();
            try
            {
                return (Icon)Icon.FromHandle(handle).Clone();
            }
            finally
            {
                _ = DestroyIcon(handle);
            }
        }
        catch
        {
            // Any drawing or handle failure yields null, which SetPrintPause treats as having no
            // paused icon.
            return null;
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
        // Exit is done by closing the main window; the tray is not disposed here.
        _window.Close();
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area before its image and the
        // NotifyIcon are disposed.
        _tray.Visible = false;
        _tray.Icon?.Dispose();
        _normalIcon?.Dispose();
        _pausedIcon?.Dispose();
        _tray.ContextMenuStrip?.Dispose();
        _tray.Dispose();
    }
}
