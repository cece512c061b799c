/*
 * Static helpers shared by the main window's partial files: accessibility names, grid placement of
 * cards and resource-string lookup, plus a language tag and window z-order handles.
 */
using System;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Graphics.Display;
using Windows.Graphics.Printing;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using pridevio.Helpers;
using pridevio.Services;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Starts as the current UI culture name, such as "en-US"; it is not readonly, so it can be
    /// reassigned.
    /// </summary>
    static string _currentLanguageTag = System.Globalization.CultureInfo.CurrentUICulture.Name;
    /// <summary>
    /// These are the Win32 SetWindowPos insert-after values, -1 for topmost and -2 for not topmost.
    /// </summary>
    static readonly nint HWND_TOPMOST = new(-1);
    static readonly nint HWND_NOTOPMOST = new(-2);
    static readonly int[] s_tsplDensityLevels = [12, 4];
    static void SetAutomationText(UIElement element, string name, string? help = null)
    {
        AutomationProperties.SetName(element, name);
        // Help text is set only when given, so null leaves any existing help text untouched.
        if (help != null)
            AutomationProperties.SetHelpText(element, help);
    }
    static void SetCardPlacement(FrameworkElement card, int row, int column, int columnSpan, int rowSpan = 1)
    {
        Grid.SetRow(card, row);
        Grid.SetColumn(card, column);
        Grid.SetColumnSpan(card, columnSpan);
        // Row span defaults to 1, so a card fills one row unless told otherwise.
        Grid.SetRowSpan(card, rowSpan);
    }
    internal static string? LookUpResource(string key)
    {
        try
        {
            // A thrown error or a blank value both give null, so callers can fall back to their
            // own text.
            var context = GetOrCreateResourceContext();
            var candidate = ResourceMap.GetValue(key, context)?.ValueAsString;
            if (!string.IsNullOrWhiteSpace(candidate))
                return candidate;
        }
        catch
        {
        }

        return null;
    }
}
