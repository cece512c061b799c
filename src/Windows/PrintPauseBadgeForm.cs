/*
 * Small always-on-top badge shown while printing is paused (PrintPause). It shows a title, the
 * pause text, the skipped-labels line and a Start button; the button raises StartClicked and the
 * main window decides what resumes. The badge never takes the focus from the program the operator
 * works in, and hiding it keeps the form for the next pause.
 */
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace pridevio.Windows;

public sealed class PrintPauseBadgeForm : Forms.Form
{
    private readonly Forms.Label _title;
    private readonly Forms.Label _main;
    private readonly Forms.Label _sub;
    private readonly Forms.Button _start;

    /// <summary>The operator pressed Start on the badge.</summary>
    public event EventHandler? StartClicked;

    public PrintPauseBadgeForm()
    {
        FormBorderStyle = Forms.FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = Forms.FormStartPosition.Manual;
        AutoScaleMode = Forms.AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink;
        BackColor = Drawing.Color.FromArgb(255, 244, 206);
        Padding = new Forms.Padding(12, 10, 12, 10);

        var layout = new Forms.FlowLayoutPanel
        {
            FlowDirection = Forms.FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = BackColor,
        };
        _title = new Forms.Label { AutoSize = true, Font = new Drawing.Font(Font.FontFamily, 10f, Drawing.FontStyle.Bold), MaximumSize = new Drawing.Size(300, 0) };
        _main = new Forms.Label { AutoSize = true, MaximumSize = new Drawing.Size(300, 0) };
        _sub = new Forms.Label { AutoSize = true, ForeColor = Drawing.Color.DimGray, MaximumSize = new Drawing.Size(300, 0) };
        _start = new Forms.Button { AutoSize = true, Margin = new Forms.Padding(0, 8, 0, 0) };
        _start.Click += (_, _) => StartClicked?.Invoke(this, EventArgs.Empty);
        layout.Controls.AddRange(new Forms.Control[] { _title, _main, _sub, _start });
        Controls.Add(layout);
    }

    /// <summary>Keeps the focus in the operator's program when the badge appears.</summary>
    protected override bool ShowWithoutActivation => true;

    protected override Forms.CreateParams CreateParams
    {
        get
        {
            const int WS_EX_TOOLWINDOW = 0x00000080;
            const int WS_EX_NOACTIVATE = 0x08000000;
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            return cp;
        }
    }

    /// <summary>An empty <paramref name="sub"/> hides the skipped-labels line.</summary>
    public void SetTexts(string title, string main, string sub, string startButton)
    {
        _title.Text = title;
        _main.Text = main;
        _sub.Text = sub;
        _sub.Visible = !string.IsNullOrEmpty(sub);
        _start.Text = startButton;
    }

    /// <summary>Shows the badge with its top-left corner at <paramref name="location"/> (screen pixels).</summary>
    public void ShowAt(Drawing.Point location)
    {
        Location = location;
        if (!Visible) Show();
    }

    public void HideOverlay()
    {
        if (Visible) Hide();
    }
}
