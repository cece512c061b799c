/*
 * Starts the WinUI application. The Windows App SDK runtime is bootstrapped first (the program is
 * unpackaged), then COM wrappers are initialised. Application.Start then runs
 * the callback on the UI thread, and that callback sets a dispatcher-based synchronization context
 * before creating App, so awaits in app code resume on the UI thread. A second start only asks the
 * running copy to come to the front and ends.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.Runtime.InteropServices;

namespace pridevio;

public static class Program
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.STAThreadAttribute]
    static void Main(string[] args)
    {
        // One copy per session: a second start broadcasts the bring-to-front message with its own
        // process id (the receiver trusts only the same program image) and ends before App exists.
        using var instance = new global::System.Threading.Mutex(true, @"Local\pridevio", out bool firstCopy);
        if (!firstCopy)
        {
            PostMessage(HWND_BROADCAST, RegisterWindowMessage("WM_NUMBERRIES_BRING_TO_FRONT"), Environment.ProcessId, 0);
            return;
        }
        // Unpackaged: the Windows App SDK runtime is found through the bootstrapper before any
        // WinRT type is touched.
        if (!global::Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.TryInitialize(
                global::Microsoft.WindowsAppSDK.Release.MajorMinor, global::Microsoft.WindowsAppSDK.Release.VersionTag,
                new global::Microsoft.Windows.ApplicationModel.DynamicDependency.PackageVersion(global::Microsoft.WindowsAppSDK.Runtime.Version.UInt64),
                global::Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.InitializeOptions.OnNoMatch_ShowUI, out int hr))
        {
            Environment.Exit(hr);
            return;
        }
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }

    private static readonly nint HWND_BROADCAST = 0xFFFF;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);
}
