/*
 * Records a hotkey typed into a dialog. On key-down, modifier state is read from the OS, and the
 * combination is screened by key blocklists and a scanner policy before it is stored. Stored
 * combinations are then checked against reserved system shortcuts and an optional second hotkey.
 * The primary button is enabled only when every check passes. Key handlers are attached on Loaded
 * and removed on Closed, and callers read the outcome through Result.
 */
using Microsoft.UI.Xaml.Input;
using pridevio.Helpers;
using pridevio.Models;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.System;

namespace pridevio.Windows;

public sealed partial class HotKeyConfigDialog
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    static Microsoft.Windows.ApplicationModel.Resources.ResourceLoader ResourceLoader => _resourceLoader ??= new();
    static Microsoft.Windows.ApplicationModel.Resources.ResourceLoader? _resourceLoader;

    #region Data & Validation Logic

    /// <summary>
    /// Tuple order is Key, Alt, Ctrl, Win, and Shift is not part of it, so ValidateHotKey rejects
    /// Win+L and Win+Shift+L alike.
    /// </summary>
    private static readonly HashSet<(VirtualKey Key, bool Alt, bool Ctrl, bool Win)> SystemReservedCombinations =
    [
        (VirtualKey.L, false, false, true),
        (VirtualKey.Tab, true, false, false),
        (VirtualKey.F4, true, false, false),
        (VirtualKey.Escape, true, true, false),
        (VirtualKey.Delete, true, true, false),
    ];

    /// <summary>
    /// Rejected only when no modifier is held, so Ctrl+Tab passes this list.
    /// </summary>
    private static readonly HashSet<VirtualKey> DisallowedStandaloneKeys =
    [
        VirtualKey.Escape,
        VirtualKey.Tab,
        VirtualKey.CapitalLock,
        VirtualKey.Back,
        VirtualKey.Enter,
    ];

    /// <summary>
    /// Rejected even when modifiers are held.
    /// </summary>
    private static readonly HashSet<VirtualKey> FullyDisallowedKeys =
    [
        VirtualKey.Print,
        VirtualKey.NumberKeyLock,
        VirtualKey.Scroll,
    ];
    #endregion

    /// <summary>
    /// Working copy that only accepted captures overwrite.
    /// </summary>
    private HotKeyInfo _currentHotKey; // Store captured hotkey info
    /// <summary>
    /// Hotkey the new one must not duplicate; null skips that check.
    /// </summary>
    private readonly HotKeyInfo? _otherHotKey;
    private readonly string _dialogTitle;
    /// <summary>
    /// If every capture was rejected, this still holds the values copied from initialHotKey.
    /// </summary>
    public HotKeyInfo Result => _currentHotKey;
    public HotKeyConfigDialog(string title, HotKeyInfo initialHotKey, HotKeyInfo? otherHotKey = null)
    {
        InitializeComponent();
        _dialogTitle = title;
        _otherHotKey = otherHotKey;

        // Copied field by field so that captures never change the caller's initialHotKey object.
        _currentHotKey = new HotKeyInfo
        {
            KeyCode = initialHotKey.KeyCode,
            UseCtrl = initialHotKey.UseCtrl,
            UseAlt = initialHotKey.UseAlt,
            UseShift = initialHotKey.UseShift,
            UseWin = initialHotKey.UseWin,
        };

        Title = _dialogTitle;
        ApplyLocalization();
        // Replaces the placeholder text set by ApplyLocalization with the initial combination.
        UpdateDisplay();

        // Handlers exist only between Loaded and Closed, so a closed dialog stops consuming keys.
        Loaded += HotKeyConfigDialog_Loaded;
        Closed += HotKeyConfigDialog_Closed;
    }

    private void ApplyLocalization()
    {
        PrimaryButtonText = Messages.Translate("HotkeyDialog.PrimaryButtonText");
        CloseButtonText = Messages.Translate("HotkeyDialog.CloseButtonText");
        InstructionText.Text = Messages.Translate("HotkeyDialog_Instruction.Text");
        CaptureTextBlock.Text = Messages.Translate("HotkeyDialog_Placeholder.Text");
        SupportedModifiersText.Text = Messages.Translate("HotkeyDialog_SupportedModifiers.Text");
    }

    private void HotKeyConfigDialog_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        PreviewKeyDown += OnPreviewKeyDown;
        KeyDown += OnKeyDown;
    }

    private void HotKeyConfigDialog_Closed(Microsoft.UI.Xaml.Controls.ContentDialog sender, Microsoft.UI.Xaml.Controls.ContentDialogClosedEventArgs args)
    {
        PreviewKeyDown -= OnPreviewKeyDown;
        KeyDown -= OnKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Marked handled so the keystroke does not reach other controls; both handlers feed the
        // same capture path.
        e.Handled = true;
        CaptureKeyPress(e.Key);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        e.Handled = true;
        CaptureKeyPress(e.Key);
    }

    private void CaptureKeyPress(VirtualKey key)
    {
        // A lone modifier press is ignored, so the user can hold modifiers before pressing the
        // main key.
        if (IsModifierKey(key))
            return;

        // Modifier state is queried from the OS at this moment rather than taken from the event
        // arguments.
        bool ctrlPressed = IsKeyPressed(VirtualKey.Control);
        bool altPressed = IsKeyPressed(VirtualKey.Menu);
        bool shiftPressed = IsKeyPressed(VirtualKey.Shift);
        bool winPressed = IsKeyPressed(VirtualKey.LeftWindows) || IsKeyPressed(VirtualKey.RightWindows);
        bool anyModifierPressed = ctrlPressed || altPressed || shiftPressed || winPressed;

        // Completely disallowed keys: no hotkey should use Print, NumLock, or ScrollLock
        if (FullyDisallowedKeys.Contains(key))
        {
            // Rejections leave _currentHotKey and the display unchanged but disable the primary
            // button.
            ShowWarning(Messages.Translate("HotkeyDialog_Warning_DisallowedKey"));
            IsPrimaryButtonEnabled = false;
            return;
        }

        // Block standalone use of keys that interfere with normal use when unmodified
        if (!anyModifierPressed && DisallowedStandaloneKeys.Contains(key))
        {
            ShowWarning(Messages.Translate("HotkeyDialog_Warning_DisallowedKey"));
            IsPrimaryButtonEnabled = false;
            // Plain Escape also dismisses the dialog after the warning is set.
            if (key == VirtualKey.Escape)
                Hide();
            return;
        }

        // Checked before storing, so a combination this policy flags is never kept.
        if (HotKeyPolicy.InterferesWithScanner(
            (uint)key, ctrlPressed, altPressed, shiftPressed, winPressed))
        {
            ShowWarning(Messages.Translate("HotkeyDialog_Warning_ScannerKey"));
            IsPrimaryButtonEnabled = false;
            return;
        }

        _currentHotKey.KeyCode = (uint)key;
        _currentHotKey.UseCtrl = ctrlPressed;
        _currentHotKey.UseAlt = altPressed;
        _currentHotKey.UseShift = shiftPressed;
        _currentHotKey.UseWin = winPressed;

        // The display updates before validation, so a reserved or duplicate combination is still
        // shown next to its warning.
        UpdateDisplay();
        ValidateHotKey();
    }

    private void UpdateDisplay()
    {
        CaptureTextBlock.Text = _currentHotKey.ToString();
    }

    private void ValidateHotKey()
    {
        // Built in the same Key, Alt, Ctrl, Win order as SystemReservedCombinations so that
        // Contains can match.
        var hotKeyTuple = ((VirtualKey)_currentHotKey.KeyCode, _currentHotKey.UseAlt, _currentHotKey.UseCtrl, _currentHotKey.UseWin);
        if (SystemReservedCombinations.Contains(hotKeyTuple))
        {
            ShowWarning(Messages.Translate("HotkeyDialog_Warning_SystemReserved"));
            IsPrimaryButtonEnabled = false;
            return;
        }

        // A duplicate needs the key and all four flags to match exactly, so Ctrl+K against
        // Ctrl+Shift+K passes.
        if (_otherHotKey != null &&
            _currentHotKey.KeyCode == _otherHotKey.KeyCode &&
            _currentHotKey.UseCtrl == _otherHotKey.UseCtrl &&
            _currentHotKey.UseAlt == _otherHotKey.UseAlt &&
            _currentHotKey.UseShift == _otherHotKey.UseShift &&
            _currentHotKey.UseWin == _otherHotKey.UseWin)
        {
            ShowWarning(Messages.Translate("HotkeyDialog_Warning_AlreadyUsed"));
            IsPrimaryButtonEnabled = false;
            return;
        }

        // Reached only after both checks pass, which clears any earlier warning.
        HideWarning();
        IsPrimaryButtonEnabled = true;
    }

    private void ShowWarning(string message)
    {
        ConflictWarningText.Text = message;
        ConflictWarningText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    private void HideWarning()
    {
        ConflictWarningText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private static bool IsModifierKey(VirtualKey key)
    {
        // Besides the named Control, Shift, Menu and Windows keys, six raw numeric codes also
        // count as modifiers.
        return key == VirtualKey.Control || key == VirtualKey.Shift || key == VirtualKey.Menu ||
               (int)key == 162 || (int)key == 163 ||
               (int)key == 160 || (int)key == 161 ||
               (int)key == 164 || (int)key == 165 ||
               key == VirtualKey.LeftWindows || key == VirtualKey.RightWindows;
    }

    private static bool IsKeyPressed(VirtualKey key)
    {
        // The high-order bit is set while the key is down at the time of the call.
        return (GetAsyncKeyState((int)key) & 0x8000) != 0;
    }
}
