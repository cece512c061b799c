using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace pridevio.Tests.Sources;

/// <summary>
/// The Tesseract 5.2.0 package ships Windows natives only. Off Windows its loader looks for
/// x64/libtesseract50.so and x64/libleptonica-1.82.0.so beside the tests and calls dlopen through
/// "libdl": this points those names at Debian's libtesseract5 and liblept5 (.ci/run installs them).
/// </summary>
internal static class TesseractOnLinux
{
    private static readonly string[] LibDirs =
    {
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "/usr/lib/aarch64-linux-gnu" : "/usr/lib/x86_64-linux-gnu",
        "/usr/lib64", "/usr/lib"
    };

    [ModuleInitializer]
    internal static void Init()
    {
        if (OperatingSystem.IsWindows()) return;
        NativeLibrary.SetDllImportResolver(typeof(Tesseract.TesseractEngine).Assembly, (name, _, _) =>
            name == "libdl" && NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);
        var dir = Path.Combine(AppContext.BaseDirectory, "x64");
        Directory.CreateDirectory(dir);
        Link(dir, "libleptonica-1.82.0.so", "liblept.so.5");
        Link(dir, "libtesseract50.so", "libtesseract.so.5");
    }

    private static void Link(string dir, string name, string systemName)
    {
        var path = Path.Combine(dir, name);
        var target = LibDirs.Select(d => Path.Combine(d, systemName)).FirstOrDefault(File.Exists);
        if (target is null || File.Exists(path)) return;
        try { File.CreateSymbolicLink(path, target); }
        catch (IOException) { /* another test host made it first */ }
    }
}
