/*
 * Tests HotKeyManager by replacing its static NativeRegister and NativeUnregister delegates with
 * recorders, and by calling OnHotKey directly with a recorded id. The constructor records
 * unregistrations, and each test installs its own register delegate. Dispose runs Cleanup and then
 * puts back both original delegates, because they are static and every test shares them.
 */
using System.ComponentModel;
using pridevio.Helpers;
using pridevio.Models;
using Xunit;

namespace pridevio.Tests.Main;

/// <summary>
/// HotKeyManager without a window: the Windows registration is replaced, the WM_HOTKEY dispatch
/// is the manager's own.
/// </summary>
public class HotKeyManagerTests : IDisposable
{
    /// <summary>
    /// Records the id, modifiers and key of each native register call, in call order.
    /// </summary>
    private readonly List<(int Id, uint Modifiers, uint Key)> _registered = new();
    private readonly List<int> _unregistered = new();
    /// <summary>
    /// The original delegates are saved so Dispose can put them back for other tests.
    /// </summary>
    private readonly Func<nint, int, uint, uint, bool> _oldRegister = HotKeyManager.NativeRegister;
    private readonly Func<nint, int, bool> _oldUnregister = HotKeyManager.NativeUnregister;

    public HotKeyManagerTests()
    {
        HotKeyManager.NativeUnregister = (_, id) => { _unregistered.Add(id); return true; };
    }

    public void Dispose()
    {
        HotKeyManager.Cleanup();
        HotKeyManager.NativeRegister = _oldRegister;
        HotKeyManager.NativeUnregister = _oldUnregister;
    }

    [Fact]
    public void ConfiguredKey_IsRegistered_AndItsPressCallsItsHandler()
    {
        HotKeyManager.NativeRegister = (_, id, mods, vk) => { _registered.Add((id, mods, vk)); return true; };
        var hotKeys = new HotKeySettings { StartStopCapture = new HotKeyInfo { KeyCode = 0x78, UseCtrl = true } };
        int startStop = 0, reprint = 0;

        // Only StartStopCapture is configured. ReprintLastNumber still registers with its default
        // settings, so the native register is called twice.
        HotKeyManager.RegisterHotKey(hotKeys.StartStopCapture.KeyCode, hotKeys.StartStopCapture.GetModifiers(), () => startStop++, "start");
        HotKeyManager.RegisterHotKey(hotKeys.ReprintLastNumber.KeyCode, hotKeys.ReprintLastNumber.GetModifiers(), () => reprint++, "reprint");

        Assert.Equal(2, _registered.Count);
        Assert.Equal(0x78u, _registered[0].Key);
        // The manager adds 0x4000 to the modifiers it was asked for.
        Assert.Equal(hotKeys.StartStopCapture.GetModifiers() | 0x4000u, _registered[0].Modifiers);
        // A known id returns true and runs only its own handler: start-stop once, reprint never.
        Assert.True(HotKeyManager.OnHotKey(_registered[0].Id));
        Assert.Equal((1, 0), (startStop, reprint));

        HotKeyManager.Cleanup();
        // Cleanup unregisters every id in registration order and drops the handlers, so a later
        // press returns false.
        Assert.Equal(_registered.Select(r => r.Id), _unregistered);
        Assert.False(HotKeyManager.OnHotKey(_registered[0].Id));
        Assert.Equal(1, startStop);
    }

    [Fact]
    public void RefusedKey_Throws_AndIsNotDispatched()
    {
        int calls = 0;
        int refusedId = -1;
        HotKeyManager.NativeRegister = (_, id, _, _) => { refusedId = id; return false; };

        // A false from the native register surfaces as a Win32Exception. The handler is not kept,
        // so the offered id dispatches nothing.
        Assert.Throws<Win32Exception>(() => HotKeyManager.RegisterHotKey(0x79, 0, () => calls++, "reprint"));
        Assert.False(HotKeyManager.OnHotKey(refusedId));
        Assert.Equal(0, calls);
    }
}
