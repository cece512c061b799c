/*
 * Global hotkey definitions. Each HotKeyInfo holds a virtual-key code and four modifier switches,
 * packs the switches into a bit mask and renders a readable combination such as "Ctrl+Shift+F9".
 * HotKeySettings holds the two bindings, which default to F9 and F10 with no modifiers.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace pridevio.Models;

public sealed class HotKeyInfo
{
    /// <summary>
    /// Fallback names, used only after the numeric ranges in ResolveKeyName fail; codes 91 and 92
    /// both render as "Win".
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, string> FriendlyKeyNames = new Dictionary<uint, string>
    {
        { 8, "Backspace" }, { 9, "Tab" }, { 13, "Enter" }, { 16, "Shift" }, { 17, "Ctrl" }, { 18, "Alt" },
        { 20, "CapsLock" }, { 27, "Esc" }, { 32, "Space" }, { 33, "PageUp" }, { 34, "PageDown" },
        { 35, "End" }, { 36, "Home" }, { 37, "Left" }, { 38, "Up" }, { 39, "Right" }, { 40, "Down" },
        { 45, "Insert" }, { 46, "Delete" }, { 44, "PrintScreen" }, { 91, "Win" }, { 92, "Win" }, { 93, "Menu" },
        { 96, "Num0" }, { 97, "Num1" }, { 98, "Num2" }, { 99, "Num3" }, { 100, "Num4" },
        { 101, "Num5" }, { 102, "Num6" }, { 103, "Num7" }, { 104, "Num8" }, { 105, "Num9" },
        { 106, "Num*" }, { 107, "Num+" }, { 109, "Num-" }, { 110, "Num." }, { 111, "Num/" },
        { 144, "NumLock" }, { 145, "ScrollLock" },
        { 186, ";" }, { 187, "=" }, { 188, "," }, { 189, "-" }, { 190, "." }, { 191, "/" }, { 192, "`" },
        { 219, "[" }, { 220, "\\" }, { 221, "]" }, { 222, "'" },
    };

    [JsonPropertyName("keyCode")]
    public uint KeyCode { get; set; }

    [JsonPropertyName("useCtrl")]
    public bool UseCtrl { get; set; }

    [JsonPropertyName("useAlt")]
    public bool UseAlt { get; set; }

    [JsonPropertyName("useShift")]
    public bool UseShift { get; set; }

    [JsonPropertyName("useWin")]
    public bool UseWin { get; set; }

    /// <summary>
    /// Alt adds 1, Ctrl 2, Shift 4 and Win 8, so Ctrl+Shift gives 6 and no modifiers gives 0.
    /// </summary>
    public uint GetModifiers()
    {
        uint modifiers = 0;
        if (UseAlt) modifiers |= 1;
        if (UseCtrl) modifiers |= 2;
        if (UseShift) modifiers |= 4;
        if (UseWin) modifiers |= 8;
        return modifiers;
    }

    /// <summary>
    /// Modifiers are always listed in the order Ctrl, Alt, Shift, Win, followed by the key name,
    /// whatever flags are set.
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>(4);
        if (UseCtrl) parts.Add("Ctrl");
        if (UseAlt) parts.Add("Alt");
        if (UseShift) parts.Add("Shift");
        if (UseWin) parts.Add("Win");

        parts.Add(ResolveKeyName());
        return string.Join('+', parts);
    }

    /// <summary>
    /// Ranges are checked before the table: 0x70–0x7B become F1–F12 (0x78 gives F9), 0x30–0x39
    /// become digits, 0x41–0x5A the uppercase letter and 0x60–0x69 Num0–Num9. A code that is in
    /// none of these ranges and absent from the table prints as its decimal value, e.g. 250 gives
    /// "250".
    /// </summary>
    private string ResolveKeyName()
    {
        if (KeyCode >= 0x70 && KeyCode <= 0x7B)
            return $"F{KeyCode - 0x6F}";

        if (KeyCode >= 0x30 && KeyCode <= 0x39)
            return $"{KeyCode - 0x30}";

        if (KeyCode >= 0x41 && KeyCode <= 0x5A)
            return $"{(char)KeyCode}";

        if (KeyCode >= 0x60 && KeyCode <= 0x69)
            return $"Num{KeyCode - 0x60}";

        if (FriendlyKeyNames.TryGetValue(KeyCode, out var name))
            return name;

        return KeyCode.ToString();
    }
}

public sealed class HotKeySettings
{
    [JsonPropertyName("startStopCapture")]
    public HotKeyInfo StartStopCapture { get; set; } = new() { KeyCode = 0x78 }; // F9

    [JsonPropertyName("reprintLastNumber")]
    public HotKeyInfo ReprintLastNumber { get; set; } = new() { KeyCode = 0x79 }; // F10
}
