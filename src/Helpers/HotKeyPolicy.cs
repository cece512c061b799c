/*
 * Decides whether a configured hotkey would clash with a scanner that types its data as
 * keystrokes; the file also defines a record pairing an old and a new hotkey.
 */
using System.Diagnostics.CodeAnalysis;
using pridevio.Models;

namespace pridevio.Helpers;

/// <summary>热键与扫描器键盘输入的冲突判定：扫描器以逐键输入的方式送出内容，
/// 与这些按键序列重合的热键会打断或吞掉输入。</summary>
public static class HotKeyPolicy {
    // 参与判定的按键（VK_ 编码）。
    private const uint VkBack = 0x08;
    /// <summary>
    /// Tab, Enter and Space count as typing keys; 2, 6 and OEM minus matter only with Ctrl+Shift,
    /// where they produce control characters.
    /// </summary>
    private const uint VkTab = 0x09;
    private const uint VkReturn = 0x0D;
    private const uint VkSpace = 0x20;
    private const uint Vk2 = 0x32;
    private const uint Vk6 = 0x36;
    private const uint VkOemMinus = 0xBD;
    /// <summary>指定热键是否与扫描器输入冲突。带 Win 的组合一律放行；
    /// 无修饰键时输入类按键冲突；Ctrl 组合中能产生控制字符的按键冲突；
    /// Alt 组合中小键盘数字冲突。</summary>
    public static bool InterferesWithScanner([NotNullWhen(true)] HotKeyInfo? hotKey) =>
        hotKey is not null &&
        InterferesWithScanner(hotKey.KeyCode, hotKey.UseCtrl, hotKey.UseAlt,
                              hotKey.UseShift, hotKey.UseWin);

    /// <summary>策略内核：按 (keyCode+修饰键) 判定。</summary>
    public static bool InterferesWithScanner(uint keyCode, bool ctrl,
                                              bool alt, bool shift, bool win) =>
        keyCode switch {
            0u => false, // 未设置（KeyCode = 0）
            _ when win => false, // 带 Win 的组合放行
            _ when !ctrl && !alt => IsTypingKey(keyCode), // 无修饰键：输入类按键
            _ when ctrl && !alt => // 带 Ctrl 的控制字符
                keyCode is >= 0xDB and <= 0xDD // Ctrl+[ Ctrl+\ Ctrl+]
                    // Ctrl+Shift+2 / Ctrl+Shift+6 / Ctrl+Shift+-
                    || keyCode switch {
                        Vk2 or Vk6 or VkOemMinus when shift => true,
                        _ => false
                    },
            _ when alt && !ctrl => keyCode is >= 0x60 and <= 0x69, // Alt+小键盘数字
            _ => false, // Ctrl+Alt 组合
        };

    /// <summary>
    /// Covers the keys a scanner sends while typing. Shift is ignored here, so Shift+A clashes just
    /// as A does. For example, 0x41 falls inside 0x41–0x5A and returns true, while F1 (0x70) lies
    /// outside every range and returns false.
    /// </summary>
    private static bool IsTypingKey(uint keyCode) =>
        keyCode is VkBack or VkTab or VkReturn or VkSpace
            or (>= 0x30 and <= 0x39) // 0~9
            or (>= 0x41 and <= 0x5A) // A~Z
            or (>= 0x60 and <= 0x6F) // 小键盘按键
            or (>= 0xBA and <= 0xC0) // OEM 符号
            or (>= 0xDB and <= 0xDF) // OEM 符号
            or 0xE2; // 102 key
}

/// <summary>一条热键替换：名称、原热键与新热键。</summary>
public sealed record HotKeyReplacement(string Name, HotKeyInfo From, HotKeyInfo To);
