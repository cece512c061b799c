using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace pridevio.Helpers;

/// <summary>
/// Global hotkeys of the main window. Each RegisterHotKey call takes the next id, registers the
/// combination with Windows for the window and routes WM_HOTKEY with that id (received by the
/// window's <see cref="WindowSubclass"/>) to the given action. Cleanup releases every
/// combination, and the subclass when the manager installed it.
/// </summary>
public static class HotKeyManager
{
    /// <summary>MOD_NOREPEAT: holding the keys down fires the hotkey once.</summary>
    private const uint ModNoRepeat = 0x4000;

    /// <summary>First id; ids below 0xC000 are free for an application.</summary>
    private const int FirstId = 0x5100;

    private static readonly object s_lock = new();
    private static readonly Dictionary<int, (uint KeyCode, uint Modifiers, Action Action, string Name)> s_hotKeys = [];
    private static WindowSubclass? s_subclass;
    private static bool s_ownsSubclass;
    private static nint s_hwnd;
    private static int s_nextId = FirstId;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>The Windows calls; replaced only by tests, which have no window.</summary>
    internal static Func<nint, int, uint, uint, bool> NativeRegister { get; set; } = RegisterHotKey;
    internal static Func<nint, int, bool> NativeUnregister { get; set; } = UnregisterHotKey;

    /// <summary>Binds the manager to the window that receives WM_HOTKEY.</summary>
    public static void Initialize(Window window)
    {
        lock (s_lock)
        {
            s_hwnd = WindowNative.GetWindowHandle(window);
            // The window's own subclass receives WM_HOTKEY when it has one; a second subclass
            // chained on top could be removed out of order when the window closes.
            s_subclass = WindowSubclass.InstalledOn(s_hwnd);
            s_ownsSubclass = s_subclass is null;
            if (s_ownsSubclass)
            {
                s_subclass = new WindowSubclass(window);
                s_subclass.Install();
            }
        }
    }

    /// <summary>
    /// Registers a global combination. Throws <see cref="Win32Exception"/> when Windows refuses it,
    /// usually because another program already owns the combination.
    /// </summary>
    /// <param name="keyCode">Virtual-key code.</param>
    /// <param name="modifiers">MOD_ALT=1, MOD_CONTROL=2, MOD_SHIFT=4, MOD_WIN=8.</param>
    /// <param name="action">Runs on the window's thread when the combination is pressed.</param>
    /// <param name="name">Shown in diagnostics.</param>
    public static void RegisterHotKey(uint keyCode, uint modifiers, Action action, string name)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (s_lock)
        {
            int id = s_nextId++;
            if (!NativeRegister(s_hwnd, id, modifiers | ModNoRepeat, keyCode))
                throw new Win32Exception(Marshal.GetLastWin32Error(), name);
            s_hotKeys[id] = (keyCode, modifiers, action, name);
            s_subclass?.RegisterHotKeyHandler(id, () => OnHotKey(id));
        }
    }

    /// <summary>WM_HOTKEY for <paramref name="id"/>: runs its action. False for an unknown id.</summary>
    internal static bool OnHotKey(int id)
    {
        Action action;
        lock (s_lock)
        {
            if (!s_hotKeys.TryGetValue(id, out var hotKey))
                return false;
            action = hotKey.Action;
        }
        action();
        return true;
    }

    /// <summary>Releases every registered combination and the window subclass.</summary>
    public static void Cleanup()
    {
        lock (s_lock)
        {
            foreach (var id in s_hotKeys.Keys)
            {
                try { NativeUnregister(s_hwnd, id); } catch (Exception) { }
                s_subclass?.UnregisterHotKeyHandler(id);
            }
            s_hotKeys.Clear();
            if (s_ownsSubclass)
            {
                try { s_subclass?.Dispose(); } catch (Exception) { }
            }
            s_subclass = null;
            s_ownsSubclass = false;
            s_hwnd = 0;
        }
    }
}
