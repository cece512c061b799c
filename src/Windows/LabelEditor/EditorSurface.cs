/*
 * Hosts a raster picture and an overlay canvas in one grid, while the control itself owns focus,
 * the pointer cursor and the automation peer. SetRaster enlarges a BGRA buffer by the fit's whole
 * pixel factor and writes it into a reused WriteableBitmap. It then records the source size and
 * calls Place, which only positions and sizes the picture, so moving or resizing the view needs no
 * new pixels. Both children ignore hit testing, which leaves pointer input to the control.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.Storage.Streams;

namespace pridevio.Windows.LabelEditor;

/// <summary>
/// The WinUI realization of the label editor.
/// It draws an enlarged view of the printed raster with an overlay canvas above it. Gestures
/// on it update the owning <see cref="EditorSession"/>; geometry stays in
/// <see cref="EditorGeometry"/>.
/// </summary>
public sealed class EditorSurface : UserControl
{
    private readonly Grid _root = new();
    private WriteableBitmap? _bitmap;
    private int _bitmapWidth;
    private int _bitmapHeight;
    private InputSystemCursorShape? _cursor;

    public EditorSurface()
    {
        IsTabStop = true;
        UseSystemFocusVisuals = true;
        // With manipulations off, the control receives plain pointer events only.
        ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.None;
        // A transparent brush, unlike no brush, makes the whole grid area hit-testable, so pointer
        // input registers over empty space too.
        _root.Background = new SolidColorBrush(Colors.Transparent);
        Picture = new Image
        {
            Name = "LabelEditorImage",
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };
        Overlay = new Canvas
        {
            IsHitTestVisible = false,
        };
        // Neither the overlay nor the raster picture is part of the accessible tree.
        AutomationProperties.SetAccessibilityView(Overlay, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(Picture, AccessibilityView.Raw);
        _root.Children.Add(Picture);
        // Added last, the overlay draws above the picture.
        _root.Children.Add(Overlay);
        Content = _root;
    }

    public Image Picture { get; }
    public Canvas Overlay { get; }
    public int RasterWidth { get; private set; }
    public int RasterHeight { get; private set; }

    public void SetRaster(byte[] bgra, int width, int height, EditorGeometry.CanvasFit fit)
    {
        // Invalid sizes, or a buffer shorter than width × height × 4 bytes, leave the previous
        // picture as it was.
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
        {
            return;
        }

        // Show it big enough to work in: the raster is enlarged by the fit's whole pixel
        // factor, never less than 1.
        var factor = Math.Max(1, fit.PixelFactor);
        var pixels = EditorGeometry.Upscale(bgra, width, height, factor);
        // Example: a 200 × 100 raster with factor 3 becomes a 600 × 300 bitmap of 720,000 bytes.
        var displayWidth = width * factor;
        var displayHeight = height * factor;

        // The bitmap is recreated only when the enlarged size changes, and otherwise the same one
        // is overwritten.
        if (_bitmap is null || _bitmapWidth != displayWidth || _bitmapHeight != displayHeight)
        {
            _bitmap = new WriteableBitmap(displayWidth, displayHeight);
            _bitmapWidth = displayWidth;
            _bitmapHeight = displayHeight;
            Picture.Source = _bitmap;
        }

        pixels.CopyTo(_bitmap.PixelBuffer);
        // Writing the pixel buffer does not redraw anything by itself, and Invalidate makes the
        // new pixels show.
        _bitmap.Invalidate();
        // RasterWidth and RasterHeight keep the unenlarged source size, not the displayed one.
        RasterWidth = width;
        RasterHeight = height;
        Place(fit);
    }

    /// <summary>
    /// Move and size the picture without replacing its source bitmap.
    /// </summary>
    public void Place(EditorGeometry.CanvasFit fit)
    {
        // With Stretch.Fill the picture fills this box whatever the bitmap's size, and negative
        // fit sizes become zero.
        Picture.Width = Math.Max(0, fit.Width);
        Picture.Height = Math.Max(0, fit.Height);
        Picture.Margin = new Thickness(fit.Left, fit.Top, 0, 0);
    }

    public void SetCursor(InputSystemCursorShape? shape)
    {
        // Repeated calls with the same shape do nothing, so no new cursor object is created for
        // them.
        if (_cursor == shape)
        {
            return;
        }

        _cursor = shape;
        try
        {
            // A null shape sets no protected cursor.
            ProtectedCursor = shape is { } value ? InputSystemCursor.Create(value) : null;
        }
        catch (Exception)
        {
            // The cursor is cosmetic; a failure to set it is ignored.
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
