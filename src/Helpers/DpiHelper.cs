using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace pridevio.Helpers;

/// <summary>
/// Масштаб DPI окна и перевод логических (DIP) координат в физические пиксели.
/// Запасной путь, когда XamlRoot ещё не даёт RasterizationScale.
/// </summary>
public static partial class DpiHelper
{
    private const double BaseDpi = 96.0;

    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(nint hwnd);

    /// <summary>Масштаб окна (1.0 = 96 DPI); 1.0, если DPI узнать нельзя.</summary>
    public static double GetWindowDpiScale(nint hwnd)
    {
        if (hwnd == 0)
            return 1.0;
        var dpi = GetDpiForWindow(hwnd);
        return dpi == 0 ? 1.0 : dpi / BaseDpi;
    }

    /// <summary>Масштаб окна WinUI по его HWND.</summary>
    public static double GetWindowDpiScale(Window window) =>
        GetWindowDpiScale(WindowNative.GetWindowHandle(window));

    /// <summary>Логический прямоугольник → физические пиксели (с округлением краёв).</summary>
    public static Rectangle LogicalToPhysical(Rectangle logical, double scale)
    {
        var left = (int)Math.Round(logical.Left * scale);
        var top = (int)Math.Round(logical.Top * scale);
        var right = (int)Math.Round(logical.Right * scale);
        var bottom = (int)Math.Round(logical.Bottom * scale);
        return Rectangle.FromLTRB(left, top, right, bottom);
    }
}
