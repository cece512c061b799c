/*
 * Starts the WinUI application. The Windows App SDK runtime is bootstrapped first (the program is
 * unpackaged), then COM wrappers are initialised. Application.Start then runs
 * the callback on the UI thread, and that callback sets a dispatcher-based synchronization context
 * before creating App, so awaits in app code resume on the UI thread.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;

namespace pridevio;

public static class Program
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.STAThreadAttribute]
    static void Main(string[] args)
    {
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
}
