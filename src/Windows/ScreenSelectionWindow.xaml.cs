using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using pridevio.Helpers;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using static pridevio.Helpers.Messages;
using PointInt32 = Windows.Graphics.PointInt32;
using WindowDrawingPoint = System.Drawing.Point;

namespace pridevio.Windows;

/// <summary>
/// Fullscreen overlay bridging the picked monitor's logical (DIP) coordinate
/// space and the physical coordinate space returned by the selection.
///
/// Positioning uses <see cref="AppWindow.MoveAndResize(RectInt32)"/> in
/// physical pixels instead of <c>WindowState.Maximized</c>: on multi-monitor
/// setups with mixed scaling (e.g. 125 % + 150 %), Windows fullscreens the
/// window on the primary monitor and leaves the derived DPI off by the ratio
/// between primary and secondary scales. Anchoring the rect on the target
/// display's physical bounds and taking the XamlRoot rasterization scale
/// produces correct dimensions on every monitor.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed partial class ScreenSelectionWindow : Window
{
    // Shared localized label for the live size readout (e.g. "367 × 189").
    private static string SizeFormat => Translate("ScreenSelectionWindow_SizeFormat");

    private static string FormatSize(int width, int height)
        => string.Format(CultureInfo.CurrentUICulture, SizeFormat, width, height);

    private WindowDrawingPoint _startPoint;
    private Rectangle _selectedArea = new(0, 0, 0, 0);
    private bool _isSelecting;
    private int _displayOriginX;
    private int _displayOriginY;
    private RectInt32 _displayBounds;
    private double _dpiScale = 1.0;
    private DispatcherTimer? _escapeTimer;


    public Rectangle SelectedArea => _selectedArea;

    public event EventHandler<Rectangle>? SelectionComplete;

    private const int ACCENT_ENABLE_TRANSPARENT = 4;
    private const int WCA_ACCENT_POLICY = 19;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int LWA_ALPHA = 2;
    private const int VK_ESCAPE = 0x1B;

    [LibraryImport("user32.dll")]
    private static partial int SetWindowCompositionAttribute(
        nint hwnd, ref WINDOWCOMPOSITIONATTRIBDATA data);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetLayeredWindowAttributes(
        nint hwnd, uint crKey, byte bAlpha, uint dwFlags);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static partial int SetWindowLong(nint hwnd, int index, int newStyle);

    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static partial int GetWindowLong(nint hwnd, int index);

    [LibraryImport("user32.dll")]
    private static partial short GetAsyncKeyState(int vKey);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetCursorPos(out POINT point);

    public ScreenSelectionWindow()
    {
        this.InitializeComponent();
        this.ApplyLocalization();
        this.PrepareWindow();
        this.HookInput();

        // Seed the readout with 0 × 0 until the user drags.
        this.CoordinatesText.Text = ScreenSelectionWindow.FormatSize(0, 0);

        this.Closed += this.OnClosed;
    }

    private void ApplyLocalization()
    {
        this.Title = Translate("ScreenSelectionWindow_Title");
        this.InstructionText.Text = Translate("ScreenSelectionWindow_InstructionPrimary");
        this.InstructionSecondaryText.Text = Translate("ScreenSelectionWindow_InstructionSecondary.Text");
        this.CancelButtonText.Text = Translate("ScreenSelectionWindow_CancelButtonText.Text");
        this.EscHintText.Text = Translate("ScreenSelectionWindow_EscHint.Text");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ACCENT_POLICY
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWCOMPOSITIONATTRIBDATA
    {
        public int Attrib;
        public nint pvData;
        public int cbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    private void PrepareWindow()
    {
        var hwnd = WindowNative.GetWindowHandle(this);

        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        _ = SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_LAYERED);
        _ = SetLayeredWindowAttributes(hwnd, 0, 128, LWA_ALPHA);

        var accent = new ACCENT_POLICY
        {
            AccentState = ACCENT_ENABLE_TRANSPARENT,
            AccentFlags = 2,
            GradientColor = 0,
        };
        var accentStructSize = Marshal.SizeOf(accent);
        var accentPtr = Marshal.AllocHGlobal(accentStructSize);
        try
        {
            Marshal.StructureToPtr(accent, accentPtr, false);
            var data = new WINDOWCOMPOSITIONATTRIBDATA
            {
                Attrib = WCA_ACCENT_POLICY,
                pvData = accentPtr,
                cbData = accentStructSize,
            };
            _ = SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(accentPtr);
        }

        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        var displayArea = ScreenSelectionWindow.ResolveDisplayAreaUnderCursor(windowId);
        var appWindow = AppWindow.GetFromWindowId(windowId);
        if (displayArea is not null && appWindow is not null)
        {
            this._displayBounds = displayArea.OuterBounds;
            this._displayOriginX = this._displayBounds.X;
            this._displayOriginY = this._displayBounds.Y;
            appWindow.MoveAndResize(new RectInt32(
                this._displayBounds.X, this._displayBounds.Y,
                this._displayBounds.Width, this._displayBounds.Height));
            appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        }

        this._dpiScale = DpiHelper.GetWindowDpiScale(hwnd);
    }

    /// <summary>
    /// Resolves a <see cref="DisplayArea"/> by physical cursor position when
    /// possible, falling back to the primary display for the supplied WindowId.
    /// </summary>
    private static DisplayArea? ResolveDisplayAreaUnderCursor(WindowId id)
    {
        try
        {
            if (GetCursorPos(out var pt))
            {
                var cursorArea = DisplayArea.GetFromPoint(
                    new PointInt32(pt.X, pt.Y), DisplayAreaFallback.Nearest);
                if (cursorArea is not null)
                {
                    return cursorArea;
                }
            }
        }
        catch
        {
            // Non-WinUI contexts or pre-HWND query: fall through.
        }

        return DisplayArea.GetFromWindowId(id, DisplayAreaFallback.Primary);
    }

    private double CurrentScale()
    {
        var scale = this.Content?.XamlRoot?.RasterizationScale ?? 0.0;
        return scale > 0 ? scale : this._dpiScale;
    }

    private void HookInput()
    {
        this.SelectionCanvas.PointerPressed += this.SelectionCanvas_PointerPressed;
        this.SelectionCanvas.PointerMoved += this.SelectionCanvas_PointerMoved;
        this.SelectionCanvas.PointerReleased += this.SelectionCanvas_PointerReleased;

        // Esc is primarily handled via a KeyboardAccelerator on the canvas so
        // the window closes whenever the canvas or any of its children hold
        // keyboard focus. The DispatcherTimer poll below is the secondary path
        // for cases where focus lives on a parent that bypasses accelerator
        // bubbling (e.g. after dragging off the canvas onto the root window).
        var escAccelerator = new KeyboardAccelerator
        {
            Key = (VirtualKey)ScreenSelectionWindow.VK_ESCAPE,
            ScopeOwner = this.SelectionCanvas,
        };
        escAccelerator.Invoked += (_, e) =>
        {
            // This callback runs on the UI thread, so Close's
            // must-be-called-from-correct-thread precondition is satisfied;
            // the analyzer does not model the WinUI 3 thread dispatch.
#pragma warning disable MA0134
            this.Close();
#pragma warning restore MA0134
            e.Handled = true;
        };
        this.SelectionCanvas.KeyboardAccelerators.Add(escAccelerator);

        this._escapeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        this._escapeTimer.Tick += (_, _) =>
        {
            if ((GetAsyncKeyState(ScreenSelectionWindow.VK_ESCAPE) & 0x8000) != 0)
            {
#pragma warning disable MA0134
                this.Close();
#pragma warning restore MA0134
            }
        };
        this._escapeTimer.Start();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        this._escapeTimer?.Stop();
        this._escapeTimer = null;
    }

    private void SelectionCanvas_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        this._isSelecting = true;
        this.SelectionCanvas.CapturePointer(e.Pointer);
        var point = e.GetCurrentPoint(this.SelectionCanvas).Position;
        this._startPoint = new WindowDrawingPoint((int)point.X, (int)point.Y);

        this.SelectionRectangle.Visibility = Visibility.Visible;
        this.SelectionRectangle.Width = 0;
        this.SelectionRectangle.Height = 0;
        Canvas.SetLeft(this.SelectionRectangle, this._startPoint.X);
        Canvas.SetTop(this.SelectionRectangle, this._startPoint.Y);
        this.CoordinatesText.Text = ScreenSelectionWindow.FormatSize(0, 0);
    }

    private void SelectionCanvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!this._isSelecting)
        {
            return;
        }

        var point = e.GetCurrentPoint(this.SelectionCanvas).Position;

        var width = Math.Abs(point.X - this._startPoint.X);
        var height = Math.Abs(point.Y - this._startPoint.Y);
        var x = Math.Min(point.X, this._startPoint.X);
        var y = Math.Min(point.Y, this._startPoint.Y);

        Canvas.SetLeft(this.SelectionRectangle, x);
        Canvas.SetTop(this.SelectionRectangle, y);
        this.SelectionRectangle.Width = width;
        this.SelectionRectangle.Height = height;

        this._selectedArea = new Rectangle((int)x, (int)y, (int)width, (int)height);

        var physical = this.ToPhysical(this._selectedArea);
        this.CoordinatesText.Text = ScreenSelectionWindow.FormatSize(physical.Width, physical.Height);
    }

    private void SelectionCanvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!this._isSelecting)
        {
            return;
        }

        this._isSelecting = false;
        this.SelectionCanvas.ReleasePointerCapture(e.Pointer);

        // Reject selections narrower or shorter than 10 logical pixels: a bare
        // click with no drag would otherwise hand back a degenerate rectangle.
        if (this._selectedArea.Width < 10 || this._selectedArea.Height < 10)
        {
            return;
        }

        var physical = this.ToPhysical(this._selectedArea);
        this.SelectionComplete?.Invoke(this, physical);
        this.Close();
    }

    /// <summary>
    /// Converts a logical (overlay-DIP) rectangle into physical pixels that
    /// BitBlt can consume, anchored to the display's physical origin.
    /// </summary>
    private Rectangle ToPhysical(Rectangle logical)
    {
        var physical = DpiHelper.LogicalToPhysical(logical, this.CurrentScale());
        physical.Offset(this._displayOriginX, this._displayOriginY);
        if (this._displayBounds.Width > 0 && this._displayBounds.Height > 0)
        {
            var bounds = new Rectangle(
                this._displayBounds.X,
                this._displayBounds.Y,
                this._displayBounds.Width,
                this._displayBounds.Height);
            physical.Intersect(bounds);
        }

        return physical;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => this.Close();
}
