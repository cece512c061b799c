/*
 * Records two keyboard shortcuts on copies of the passed-in HotKeyInfo objects, which callers read
 * back through StartStopResult and ReprintResult. While the dialog is loaded, every key press is
 * intercepted and the modifier state is read from the OS at that moment. The combination is then
 * written into whichever capture box is active, chosen by tapping a box; start/stop is active at
 * load. Each accepted press refreshes both texts and reruns Validate, which shows or hides the
 * warning and enables or disables the primary button.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Windows;

public sealed partial class HotKeysConfigDialog : ContentDialog {

    /// <summary>
    /// The high bit of the returned value is set while the key is physically down, which
    /// IsKeyPressed tests.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public HotKeyInfo StartStopResult { get; private set; }
    public HotKeyInfo ReprintResult { get; private set; }
    /// <summary>
    /// 0 targets start/stop and 1 targets reprint, matching the Tag values of the capture borders;
    /// any other value also writes to start/stop.
    /// </summary>
    private int _active;

    /// <summary>
    /// Tuples are (key, alt, ctrl, win) with Shift left out, so for example Shift+Win+L also counts
    /// as reserved; Validate must build its lookup tuples in this same order.
    /// </summary>
    private static readonly HashSet<(VirtualKey, bool alt, bool ctrl, bool win)>
        SystemReservedCombinations = [
            (VirtualKey.L, alt: false, ctrl: false, win: true),
            (VirtualKey.Tab, alt: true, ctrl: false, win: false),
            (VirtualKey.F4, alt: true, ctrl: false, win: false),
            (VirtualKey.Escape, alt: true, ctrl: true, win: false),
            (VirtualKey.Delete, alt: true, ctrl: true, win: false)
        ];
    /// <summary>
    /// These keys are rejected only when no modifier is held, so Ctrl+Enter is accepted while a
    /// bare Enter is not.
    /// </summary>
    private static readonly HashSet<VirtualKey> DisallowedStandaloneKeys = [
        VirtualKey.Escape, VirtualKey.Tab, VirtualKey.CapitalLock,
        VirtualKey.Back, VirtualKey.Enter
    ];
    /// <summary>
    /// These keys are rejected with or without modifiers.
    /// </summary>
    private static readonly HashSet<VirtualKey> FullyDisallowedKeys = [
        VirtualKey.Print, VirtualKey.NumberKeyLock, VirtualKey.Scroll,
    ];

    public HotKeysConfigDialog(HotKeyInfo startStop, HotKeyInfo reprint) {
        this.InitializeComponent();

        // Edits go into copies, so the caller's objects stay unchanged if the dialog is dismissed.
        this.StartStopResult = Clone(startStop);
        this.ReprintResult = Clone(reprint);

        this.Title = Messages.Translate("MainWindow_HotkeysChooseTitle");
        this.PrimaryButtonText = Messages.Translate("HotkeyDialog.PrimaryButtonText");
        this.CloseButtonText = Messages.Translate("HotkeyDialog.CloseButtonText");

        this.InstructionText.Text = Messages.Translate("HotkeyDialog_Instruction.Text");
        this.HintText.Text = Messages.Translate("HotkeyDialog_SupportedModifiers.Text");
        this.StartStopLabel.Text = Messages.Translate("MainWindow_HotkeysStartStopChoice");
        this.ReprintLabel.Text = Messages.Translate("MainWindow_HotkeysReprintChoice");

        this.UpdateDisplay();

        // Key interception starts only once the dialog is loaded, and is removed again on close so
        // the handler does not outlive the dialog.
        this.Loaded += (_, _) => {
            this.PreviewKeyDown += this.OnPreviewKeyDown;
            this.SetActive(0);
        };
        this.Closed += (_, _) => {
            this.PreviewKeyDown -= this.OnPreviewKeyDown;
        };
    }

    private static HotKeyInfo Clone(HotKeyInfo h) {
        return new HotKeyInfo {
            KeyCode = h.KeyCode, UseCtrl = h.UseCtrl,
            UseAlt = h.UseAlt, UseShift = h.UseShift, UseWin = h.UseWin
        };
    }

    private void CaptureArea_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) {
        // A Tag that is missing or not a number leaves the active target unchanged.
        if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out var index)) {
            this.SetActive(index);
        }
    }

    private void SetActive(int index) {
        this._active = index;
        Brush accent = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
        Brush normal = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"];
        this.StartStopCapture.BorderBrush = index == 0 ? accent : normal;
        this.ReprintCapture.BorderBrush = index == 1 ? accent : normal;
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e) {
        // Marking every key as handled also swallows Tab and arrow keys, so they can be recorded
        // instead of moving focus.
        e.Handled = true; // Prevent standard focus traversal
        this.CaptureKeyPress(e.Key);
    }

    private void CaptureKeyPress(VirtualKey key) {
        // A bare modifier press is ignored; its state is sampled later, when the non-modifier key
        // of the combination arrives.
        if (IsModifierKey(key)) {
            return;
        }

        // Ctrl, Alt and Shift use the generic codes, which match either side; Windows has no
        // generic code, so both sides are checked.
        var ctrl = IsKeyPressed(VirtualKey.Control);
        var alt = IsKeyPressed(VirtualKey.Menu);
        var shift = IsKeyPressed(VirtualKey.Shift);
        var win = IsKeyPressed(VirtualKey.LeftWindows) || IsKeyPressed(VirtualKey.RightWindows);
        var hasModifier = ctrl || alt || shift || win;

        // An unmodified Escape closes the dialog instead of being recorded; this check must run
        // before the disallowed-key test, which would otherwise only warn.
        if (key is VirtualKey.Escape && !hasModifier) {
            this.Hide();
            return;
        }

        // A rejected key only shows a warning and leaves both stored shortcuts and the button
        // state as they were.
        if (FullyDisallowedKeys.Contains(key)
            || (!hasModifier && DisallowedStandaloneKeys.Contains(key))
        ) {
            this.ShowWarning(Messages.Translate("HotkeyDialog_Warning_DisallowedKey"));
            return;
        }

        // A scanner conflict disables the primary button without storing the key; the next
        // accepted press runs Validate, which can enable it again.
        if (HotKeyPolicy.InterferesWithScanner((uint)key, ctrl, alt, shift, win)) {
            this.ShowWarning(Messages.Translate("HotkeyDialog_Warning_ScannerKey"));
            this.IsPrimaryButtonEnabled = false;
            return;
        }

        var target = this._active == 1 ? this.ReprintResult : this.StartStopResult;
        target.KeyCode = (uint)key;
        target.UseCtrl = ctrl;
        target.UseAlt = alt;
        target.UseShift = shift;
        target.UseWin = win;

        this.UpdateDisplay();
        this.Validate();
    }

    private void UpdateDisplay() {
        this.StartStopText.Text = this.StartStopResult.ToString();
        this.ReprintText.Text = this.ReprintResult.ToString();
    }

    private void Validate() {
        // Both tuples are built in the (key, alt, ctrl, win) order used by
        // SystemReservedCombinations. For example, Alt+F4 gives (F4, true, false, false), which is
        // found in the set.
        var startStopCombo = ((VirtualKey)this.StartStopResult.KeyCode, this.StartStopResult.UseAlt,
            this.StartStopResult.UseCtrl, this.StartStopResult.UseWin);
        var reprintCombo = ((VirtualKey)this.ReprintResult.KeyCode, this.ReprintResult.UseAlt,
            this.ReprintResult.UseCtrl, this.ReprintResult.UseWin);

        if (SystemReservedCombinations.Contains(startStopCombo) || SystemReservedCombinations.Contains(reprintCombo)) {
            this.ShowWarning(Messages.Translate("HotkeyDialog_Warning_SystemReserved"));
            this.IsPrimaryButtonEnabled = false;
            return;
        }
        // The duplicate check, unlike the reserved check, includes Shift, so Ctrl+R and
        // Ctrl+Shift+R count as different shortcuts.
        if (this.StartStopResult.KeyCode == this.ReprintResult.KeyCode
            && this.StartStopResult.UseCtrl == this.ReprintResult.UseCtrl
            && this.StartStopResult.UseAlt == this.ReprintResult.UseAlt
            && this.StartStopResult.UseShift == this.ReprintResult.UseShift
            && this.StartStopResult.UseWin == this.ReprintResult.UseWin
        ) {
            this.ShowWarning(Messages.Translate("HotkeyDialog_Warning_AlreadyUsed"));
            this.IsPrimaryButtonEnabled = false;
            return;
        }
        this.HideWarning();
        this.IsPrimaryButtonEnabled = true;
    }

    private void ShowWarning(string message) {
        this.ConflictWarningText.Text = message;
        this.ConflictWarningText.Visibility = Visibility.Visible;
    }

    private void HideWarning() {
        this.ConflictWarningText.Visibility = Visibility.Collapsed;
    }

    private static bool IsModifierKey(VirtualKey key) {
        return key is VirtualKey.Control or VirtualKey.Shift or VirtualKey.Menu
            or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.LeftWindows or VirtualKey.RightWindows;
    }

    private static bool IsKeyPressed(VirtualKey key) {
        // The mask keeps only the "currently down" bit and ignores the low bit, which reflects
        // earlier presses.
        return (GetAsyncKeyState((int)key) & 0x8000) != 0;
    }
}
