/*
 * Small always-on-top helper window for Ozon work: the shelf task reminder (OzonShelfTasksService)
 * and the pack QR codes (OzonPackPanelService). The main window makes it once. It follows both
 * services' Changed events on the UI thread, and a short timer, since remaining minutes, a lost
 * link and an expired pack panel change without a new frame; it is shown only while one of the
 * views is visible. It stands at ShelfReminderSettings.X/Y when they are set and remembers the
 * place the user moves it to; without them it takes its default place, and while the pack panel
 * knows its buttons and the browser geometry it stands beside the page's buttons.
 */
using System.Diagnostics;
using System.Text;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace pridevio.Windows;

public sealed class HelperWindow : Forms.Form
{
    /// <summary>Rows of a section shown until the operator asks for all of them.</summary>
    private const int CollapsedRows = 5;
    /// <summary>
    /// The extension takes an open request within 2 s (OzonShelfTasksService); after this wait one
    /// it did not take is opened here as a page address.
    /// </summary>
    private const int ExpiredOpenCheckMs = 2500;
    /// <summary>Screen pixels of one QR module at 96 DPI.</summary>
    private const int QrModulePixels = 4;

    private readonly OzonShelfTasksService? _tasks;
    private readonly OzonPackPanelService? _pack;
    private readonly Func<ShelfReminderSettings> _settings;
    private readonly Action _save;
    private readonly Forms.FlowLayoutPanel _layout;
    private readonly Forms.Timer _timer;
    private readonly List<Drawing.Image> _images = new();
    private readonly Drawing.Font _bold;
    /// <summary>Sections ("dispatch", "moves") whose rows are all shown.</summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    private string _shownSignature = string.Empty;
    /// <summary>Last place the window was put at by code, so a refresh moves it only when that place changes.</summary>
    private Drawing.Point? _placedAt;

    public HelperWindow(OzonShelfTasksService? tasks, OzonPackPanelService? pack,
        Func<ShelfReminderSettings> settings, Action save)
    {
        _tasks = tasks;
        _pack = pack;
        _settings = settings;
        _save = save;
        FormBorderStyle = Forms.FormBorderStyle.FixedToolWindow;
        ControlBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = Forms.FormStartPosition.Manual;
        AutoScaleMode = Forms.AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink;
        Padding = new Forms.Padding(10);
        _bold = new Drawing.Font(Font, Drawing.FontStyle.Bold);
        _layout = new Forms.FlowLayoutPanel
        {
            FlowDirection = Forms.FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink,
            WrapContents = false,
        };
        Controls.Add(_layout);
        // A handle now, so the services' events can be passed to the UI thread before the first show.
        CreateHandle();
        if (_tasks != null) _tasks.Changed += Service_Changed;
        if (_pack != null) _pack.Changed += Service_Changed;
        _timer = new Forms.Timer { Interval = 2000 };
        _timer.Tick += (_, _) => UpdateView();
        _timer.Start();
    }

    /// <summary>Keeps the focus in the browser when the window appears.</summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>Raised on the services' threads; the view is rebuilt on the window's thread.</summary>
    private void Service_Changed(object? sender, EventArgs e)
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(UpdateView);
    }

    /// <summary>The place the user moved the window to is kept in the settings.</summary>
    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        var settings = _settings();
        if (settings.X == Location.X && settings.Y == Location.Y) return;
        settings.X = Location.X;
        settings.Y = Location.Y;
        _placedAt = Location;
        _save();
    }

    /// <summary>
    /// Shows the current views, or hides the window when neither is visible; also called after the
    /// place was reset, so the window goes back to its default place at once.
    /// </summary>
    public void UpdateView()
    {
        if (IsDisposed) return;
        try
        {
            var tasks = _tasks?.GetView() ?? ShelfTasksView.Hidden;
            var pack = _pack?.GetView() ?? PackPanelView.Hidden;
            if (!tasks.Visible && !pack.Visible)
            {
                if (Visible) Hide();
                return;
            }
            var signature = Describe(tasks, pack);
            if (signature != _shownSignature)
            {
                _shownSignature = signature;
                Build(tasks, pack);
            }
            Place(pack);
            if (!Visible) Show();
        }
        catch (Exception ex)
        {
            DiagLog.Event("SHELF.WINDOW", $"error={ex.GetType().Name}");
        }
    }

    /// <summary>Everything the window shows, so an unchanged view is not rebuilt on every tick.</summary>
    private string Describe(ShelfTasksView tasks, PackPanelView pack)
    {
        var sb = new StringBuilder();
        sb.Append(tasks.Visible).Append(tasks.LinkLost).Append(tasks.TabClosed).Append(string.Join(',', _expanded));
        foreach (var section in new[] { tasks.Dispatch, tasks.Moves })
        {
            sb.Append('|').Append(section.Visible).Append(section.Count).Append(section.More);
            foreach (var row in section.Rows)
                sb.Append(';').Append(row.Cell).Append(row.Title).Append(row.Code).Append(row.RemainingMinutes)
                    .Append(row.DueText).Append(row.Urgent).Append(row.Pack);
        }
        sb.Append('|').Append(pack.Visible).Append(pack.Kind).Append(pack.Selected).Append(pack.Serial)
            .Append(string.Join(',', pack.Codes.Select(c => c.Code)));
        return sb.ToString();
    }

    private void Build(ShelfTasksView tasks, PackPanelView pack)
    {
        _layout.SuspendLayout();
        // Disposing a control takes it out of the panel, so the loop runs over a copy.
        foreach (var old in _layout.Controls.Cast<Forms.Control>().ToArray()) old.Dispose();
        foreach (var image in _images) image.Dispose();
        _images.Clear();

        // With the link lost the counts may be out of date, so the caption leaves them out.
        Text = !tasks.Visible || tasks.LinkLost ? Messages.ShelfReminder.HeaderPlain
            : Messages.ShelfReminder.Header(tasks.Dispatch.Count + tasks.Moves.Count);
        if (tasks.Visible)
        {
            AddSection("dispatch", tasks.Dispatch, Messages.ShelfReminder.Dispatch(tasks.Dispatch.Count), string.Empty);
            AddSection("moves", tasks.Moves, Messages.ShelfReminder.BeforeShelf(tasks.Moves.Count), "moves");
            if (tasks.LinkLost) AddLabel(Messages.ShelfReminder.LinkLost, Drawing.Color.Firebrick);
            else if (tasks.TabClosed) AddLabel(Messages.ShelfReminder.TabClosed, Drawing.SystemColors.GrayText);
        }
        if (pack.Visible) AddPack(pack);
        _layout.ResumeLayout();
    }

    private void AddSection(string name, ShelfSectionView section, string header, string tab)
    {
        if (!section.Visible) return;
        AddLabel(header, null, bold: true);
        bool expanded = _expanded.Contains(name);
        var rows = expanded ? section.Rows : section.Rows.Take(CollapsedRows).ToList();
        foreach (var row in rows)
        {
            var text = new StringBuilder(row.Cell).Append("  ").Append(row.Title);
            if (row.RemainingMinutes is { } minutes) text.Append(" · ").Append(Messages.ShelfReminder.Minutes(minutes));
            else if (row.Marked) text.Append(" · ").Append(row.DueText);
            if (row.Pack) text.Append(" · ").Append(Messages.ShelfReminder.PackMark);
            var color = row.Urgent ? Drawing.Color.Firebrick : (Drawing.Color?)null;
            // A row with a code opens the marketplace's search for it.
            if (row.Code.Length > 0)
                AddLink(text.ToString(), () => OpenLater(_tasks?.RequestOpenSearch(row.Code) == true), color);
            else
                AddLabel(text.ToString(), color);
        }
        int hidden = section.Rows.Count - rows.Count;
        if (hidden > 0)
            AddLink(Messages.ShelfReminder.Expand(section.Count), () => Toggle(name));
        else if (expanded && section.Rows.Count > CollapsedRows)
            AddLink(section.More > 0 ? Messages.ShelfReminder.CollapseMore(section.More) : Messages.ShelfReminder.Collapse, () => Toggle(name));
        else if (section.More > 0)
            AddLabel(Messages.ShelfReminder.More(section.More), Drawing.SystemColors.GrayText);
        AddLink(Messages.ShelfReminder.OpenShelf, () => OpenLater(_tasks?.RequestOpenShelf(tab) == true));
    }

    private void Toggle(string name)
    {
        if (!_expanded.Remove(name)) _expanded.Add(name);
        UpdateView();
    }

    /// <summary>The title for the kind, a QR code with its size for each code, the chosen size and the hint.</summary>
    private void AddPack(PackPanelView pack)
    {
        bool safe = pack.Kind == "safe";
        AddLabel(safe ? Messages.HelperPanel.SafePackTitle : Messages.HelperPanel.BagsTitle, null, bold: true);
        var codes = new Forms.FlowLayoutPanel { AutoSize = true, AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink, WrapContents = false };
        int module = (int)Math.Round(QrModulePixels * Math.Max(96, DeviceDpi) / 96.0);
        foreach (var code in pack.Codes)
        {
            var cell = new Forms.FlowLayoutPanel
            {
                FlowDirection = Forms.FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink,
                WrapContents = false,
            };
            var image = RenderQr(code.Code, module);
            if (image != null)
            {
                _images.Add(image);
                cell.Controls.Add(new Forms.PictureBox { Image = image, Size = image.Size });
            }
            cell.Controls.Add(new Forms.Label
            {
                AutoSize = true,
                Text = safe && code.Size == "XS" ? Messages.HelperPanel.BoxXs : code.Size,
                Font = _bold,
            });
            codes.Controls.Add(cell);
        }
        _layout.Controls.Add(codes);
        if (!string.IsNullOrEmpty(pack.Selected))
            AddLabel(safe ? Messages.HelperPanel.Selected(pack.Selected) : Messages.HelperPanel.Added(pack.Selected), Drawing.Color.ForestGreen);
        AddLabel(Messages.HelperPanel.Hint, Drawing.SystemColors.GrayText);
    }

    /// <summary>Black modules on white with a four-module quiet zone.</summary>
    private static Drawing.Bitmap? RenderQr(string payload, int module)
    {
        var modules = QrCode.Encode(payload);
        if (modules == null) return null;
        int side = modules.GetLength(0), quiet = 4;
        var bitmap = new Drawing.Bitmap((side + 2 * quiet) * module, (side + 2 * quiet) * module);
        using var g = Drawing.Graphics.FromImage(bitmap);
        g.Clear(Drawing.Color.White);
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
                if (modules[y, x])
                    g.FillRectangle(Drawing.Brushes.Black, (x + quiet) * module, (y + quiet) * module, module, module);
        return bitmap;
    }

    private void AddLabel(string text, Drawing.Color? color, bool bold = false)
    {
        var label = new Forms.Label { AutoSize = true, MaximumSize = new Drawing.Size(360, 0), Text = text };
        if (color is { } c) label.ForeColor = c;
        if (bold) label.Font = _bold;
        _layout.Controls.Add(label);
    }

    private void AddLink(string text, Action click, Drawing.Color? color = null)
    {
        var link = new Forms.LinkLabel { AutoSize = true, MaximumSize = new Drawing.Size(360, 0), Text = text };
        if (color is { } c) link.LinkColor = c;
        link.LinkClicked += (_, _) => click();
        _layout.Controls.Add(link);
    }

    /// <summary>
    /// A request the extension did not take in time becomes the marketplace page, opened in the
    /// default browser.
    /// </summary>
    private async void OpenLater(bool requested)
    {
        if (!requested || _tasks == null) return;
        await Task.Delay(ExpiredOpenCheckMs);
        var url = _tasks.TakeExpiredOpenUrl();
        if (url == null) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { DiagLog.Event("SHELF.OPEN", $"via=browser error={ex.GetType().Name}"); }
    }

    /// <summary>Beside the page's buttons when known, else the stored place, else the default one.</summary>
    private void Place(PackPanelView pack)
    {
        var settings = _settings();
        var area = (Forms.Screen.PrimaryScreen ?? Forms.Screen.AllScreens[0]).WorkingArea;
        int margin = (int)Math.Round(16.0 * Math.Max(96, DeviceDpi) / 96.0);
        var target = pack.Visible && pack.Buttons is { } buttons && pack.Browser is { } browser
            ? HelperWindowPlace.BesideButtons(buttons, browser, margin)
            : settings.X is { } x && settings.Y is { } y ? new Drawing.Point(x, y)
            : new Drawing.Point(area.Right - Width - margin, area.Top + margin);
        if (_placedAt == target) return;
        _placedAt = target;
        Location = target;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_tasks != null) _tasks.Changed -= Service_Changed;
            if (_pack != null) _pack.Changed -= Service_Changed;
            _timer.Dispose();
            foreach (var image in _images) image.Dispose();
            _bold.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>Where the pack codes go on screen; apart from the form so that it runs without Windows Forms.</summary>
internal static class HelperWindowPlace
{
    /// <summary>
    /// Screen pixels just right of the page's buttons, level with their top. The page's rectangle
    /// is in CSS pixels from the top-left of the browser's content area, which lies at the bottom
    /// of the outer window between its side borders; the device pixel ratio turns both into screen
    /// pixels.
    /// </summary>
    public static Drawing.Point BesideButtons(PageRect buttons, BrowserGeometry browser, int gap)
    {
        double border = Math.Max(0, (browser.OuterWidth - browser.InnerWidth) / 2);
        double left = browser.ScreenX + border;
        double top = browser.ScreenY + Math.Max(0, browser.OuterHeight - browser.InnerHeight - border);
        return new Drawing.Point(
            (int)Math.Round((left + buttons.X + buttons.Width) * browser.DevicePixelRatio) + gap,
            (int)Math.Round((top + buttons.Y) * browser.DevicePixelRatio));
    }
}
