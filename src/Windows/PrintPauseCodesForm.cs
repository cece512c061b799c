/*
 * Window with the scanner codes that pause and restart printing. Each code has a Print button
 * (PrintClicked: true for the pause code, false for the start code); the hints below say where the
 * pause works for the current profile, an "available" hint is marked as an action for the
 * operator. The status line reports the last print. Close raises CloseClicked; the main window
 * only hides the form, so it is reused.
 */
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace pridevio.Windows;

public sealed class PrintPauseCodesForm : Forms.Form
{
    private readonly Forms.Label _intro;
    private readonly Forms.Label _pauseLabel;
    private readonly Forms.Label _startLabel;
    private readonly Forms.Button _printPause;
    private readonly Forms.Button _printStart;
    private readonly Forms.FlowLayoutPanel _hints;
    private readonly Forms.Label _status;
    private readonly Forms.Button _close;

    /// <summary>The Close button or the window's close box.</summary>
    public event EventHandler? CloseClicked;

    /// <summary>A Print button: true for the pause code, false for the start code.</summary>
    public event EventHandler<bool>? PrintClicked;

    public PrintPauseCodesForm()
    {
        FormBorderStyle = Forms.FormBorderStyle.FixedToolWindow;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = Forms.FormStartPosition.Manual;
        AutoScaleMode = Forms.AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink;
        Padding = new Forms.Padding(12);

        var layout = new Forms.TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = Forms.AutoSizeMode.GrowAndShrink };
        _intro = new Forms.Label { AutoSize = true, MaximumSize = new Drawing.Size(360, 0), Margin = new Forms.Padding(0, 0, 0, 8) };
        _pauseLabel = new Forms.Label { AutoSize = true, Anchor = Forms.AnchorStyles.Left, Font = new Drawing.Font(Font, Drawing.FontStyle.Bold) };
        _startLabel = new Forms.Label { AutoSize = true, Anchor = Forms.AnchorStyles.Left, Font = new Drawing.Font(Font, Drawing.FontStyle.Bold) };
        _printPause = new Forms.Button { AutoSize = true };
        _printStart = new Forms.Button { AutoSize = true };
        _printPause.Click += (_, _) => PrintClicked?.Invoke(this, true);
        _printStart.Click += (_, _) => PrintClicked?.Invoke(this, false);
        _hints = new Forms.FlowLayoutPanel { FlowDirection = Forms.FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Forms.Padding(0, 8, 0, 0) };
        _status = new Forms.Label { AutoSize = true, MaximumSize = new Drawing.Size(360, 0), Visible = false, Margin = new Forms.Padding(0, 8, 0, 0) };
        _close = new Forms.Button { AutoSize = true, Anchor = Forms.AnchorStyles.Right, Margin = new Forms.Padding(0, 8, 0, 0) };
        _close.Click += (_, _) => CloseClicked?.Invoke(this, EventArgs.Empty);

        layout.Controls.Add(_intro, 0, 0);
        layout.SetColumnSpan(_intro, 2);
        layout.Controls.Add(_pauseLabel, 0, 1);
        layout.Controls.Add(_printPause, 1, 1);
        layout.Controls.Add(_startLabel, 0, 2);
        layout.Controls.Add(_printStart, 1, 2);
        layout.Controls.Add(_hints, 0, 3);
        layout.SetColumnSpan(_hints, 2);
        layout.Controls.Add(_status, 0, 4);
        layout.SetColumnSpan(_status, 2);
        layout.Controls.Add(_close, 1, 5);
        Controls.Add(layout);
        _close.Text = pridevio.Helpers.Messages.Translate("Common_Close");
    }

    /// <summary>The close box only hides the window, like the Close button.</summary>
    protected override void OnFormClosing(Forms.FormClosingEventArgs e)
    {
        if (e.CloseReason == Forms.CloseReason.UserClosing)
        {
            e.Cancel = true;
            CloseClicked?.Invoke(this, EventArgs.Empty);
            return;
        }
        base.OnFormClosing(e);
    }

    public void SetTexts(string title, string intro, string labelPause, string labelStart, string print,
        IReadOnlyList<(string Text, bool Available)> hints)
    {
        Text = title;
        _intro.Text = intro;
        _pauseLabel.Text = labelPause;
        _startLabel.Text = labelStart;
        _printPause.Text = print;
        _printStart.Text = print;
        _hints.SuspendLayout();
        // Disposing a hint takes it out of the panel, so the loop runs over a copy.
        foreach (var old in _hints.Controls.Cast<Forms.Control>().ToArray()) old.Dispose();
        foreach (var (text, available) in hints)
        {
            _hints.Controls.Add(new Forms.Label
            {
                AutoSize = true,
                MaximumSize = new Drawing.Size(360, 0),
                Text = "• " + text,
                ForeColor = available ? Drawing.Color.DarkOrange : Drawing.SystemColors.GrayText,
            });
        }
        _hints.ResumeLayout();
    }

    /// <summary>Null hides the status line.</summary>
    public void SetStatus(string? text, bool isError)
    {
        _status.Text = text ?? string.Empty;
        _status.Visible = !string.IsNullOrEmpty(text);
        _status.ForeColor = isError ? Drawing.Color.Firebrick : Drawing.Color.ForestGreen;
    }

    public void SetPrintEnabled(bool enabled)
    {
        _printPause.Enabled = enabled;
        _printStart.Enabled = enabled;
    }

    /// <summary>Shows the window with its top-left corner at <paramref name="location"/> (screen pixels).</summary>
    public void ShowAt(Drawing.Point location)
    {
        Location = location;
        if (!Visible) Show();
        Activate();
    }

    public void HideOverlay()
    {
        if (Visible) Hide();
    }
}
