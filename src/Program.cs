/*
 * Starts the WinUI application. COM wrappers are initialised first. Application.Start then runs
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
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
