/*
 * Raw spooler channel: sends a ready printer-language job (TSPL bytes) to a Windows printer as one
 * RAW document through winspool, timing each spooler step, and reads the driver, port, print
 * processor and data type of a printer and the name of the Windows default printer. Off Windows,
 * or when the spooler refuses, the calls report the failure instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace pridevio.Services;

internal static class WindowsRawPrinterChannel
{
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorFileNotFound = 2;

    /// <summary>
    /// Writes <paramref name="payload"/> as one RAW document named <paramref name="docName"/>.
    /// Every spooler step that ran gets its time in the result; a failed step stops the job and
    /// names itself in the error.
    /// </summary>
    public static RawPrinterWriteResult Write(string printer, string docName, byte[] payload)
    {
        double? open = null, startDoc = null, startPage = null, write = null, endPage = null, endDoc = null, close = null;
        RawPrinterWriteTimings Timings() => new(open, startDoc, startPage, write, endPage, endDoc, close);
        RawPrinterWriteResult Fail(string step, int error, int written = 0) =>
            new(false, written, error, $"{step} failed: Win32 error {error}", Timings());

        if (!OperatingSystem.IsWindows())
        {
            return new RawPrinterWriteResult(false, 0, 0, "Raw printing needs the Windows spooler.", Timings());
        }

        var watch = Stopwatch.StartNew();
        PrinterHandle? handle = null;
        try
        {
            var opened = NativeMethods.OpenPrinterW(printer, out handle, IntPtr.Zero);
            open = Lap(watch);
            if (!opened || handle == null || handle.IsInvalid)
            {
                return Fail("OpenPrinter", Marshal.GetLastWin32Error());
            }

            var doc = new DocInfo1 { DocName = docName, OutputFile = null, DataType = "RAW" };
            var job = NativeMethods.StartDocPrinterW(handle, 1, ref doc);
            startDoc = Lap(watch);
            if (job == 0)
            {
                return Fail("StartDocPrinter", Marshal.GetLastWin32Error());
            }

            var written = 0;
            try
            {
                var pageStarted = NativeMethods.StartPagePrinter(handle);
                startPage = Lap(watch);
                if (!pageStarted)
                {
                    return Fail("StartPagePrinter", Marshal.GetLastWin32Error());
                }

                var ok = NativeMethods.WritePrinter(handle, payload, payload.Length, out written);
                write = Lap(watch);
                if (!ok || written != payload.Length)
                {
                    var error = Marshal.GetLastWin32Error();
                    NativeMethods.EndPagePrinter(handle);
                    endPage = Lap(watch);
                    return Fail("WritePrinter", error, written);
                }

                NativeMethods.EndPagePrinter(handle);
                endPage = Lap(watch);
            }
            finally
            {
                NativeMethods.EndDocPrinter(handle);
                endDoc = Lap(watch);
            }

            return new RawPrinterWriteResult(true, written, 0, null, Timings());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new RawPrinterWriteResult(false, 0, 0, ex.Message, Timings());
        }
        finally
        {
            if (handle != null)
            {
                handle.Dispose();
                close = Lap(watch);
            }
        }
    }

    /// <summary>
    /// Driver, port, print processor and data type from PRINTER_INFO_2; false with an error text
    /// when the printer cannot be opened or read.
    /// </summary>
    public static bool TryGetPrinterInfo(string printer, out PrinterDriverInfo info, out string? error)
    {
        info = default;
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            error = "not-windows";
            return false;
        }

        try
        {
            if (!NativeMethods.OpenPrinterW(printer, out var handle, IntPtr.Zero) || handle.IsInvalid)
            {
                error = $"OpenPrinter failed: Win32 error {Marshal.GetLastWin32Error()}";
                return false;
            }

            using (handle)
            {
                NativeMethods.GetPrinterW(handle, 2, IntPtr.Zero, 0, out var needed);
                var lastError = Marshal.GetLastWin32Error();
                if (needed <= 0)
                {
                    error = $"GetPrinter failed: Win32 error {lastError}";
                    return false;
                }

                var buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!NativeMethods.GetPrinterW(handle, 2, buffer, needed, out _))
                    {
                        error = $"GetPrinter failed: Win32 error {Marshal.GetLastWin32Error()}";
                        return false;
                    }

                    var p = Marshal.PtrToStructure<PrinterInfo2>(buffer);
                    info = new PrinterDriverInfo(
                        Marshal.PtrToStringUni(p.DriverName),
                        Marshal.PtrToStringUni(p.PortName),
                        Marshal.PtrToStringUni(p.PrintProcessor),
                        Marshal.PtrToStringUni(p.Datatype));
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The Windows default printer; true with an empty name when none is set, false when the
    /// spooler cannot be asked.
    /// </summary>
    public static bool TryGetDefaultPrinterName(out string name)
    {
        name = string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var size = 0;
            if (!NativeMethods.GetDefaultPrinterW(null, ref size))
            {
                var error = Marshal.GetLastWin32Error();
                if (error == ErrorFileNotFound)
                {
                    return true;
                }

                if (error != ErrorInsufficientBuffer || size <= 0)
                {
                    return false;
                }
            }

            var buffer = new char[size];
            if (!NativeMethods.GetDefaultPrinterW(buffer, ref size))
            {
                return false;
            }

            name = new string(buffer, 0, Math.Max(0, size - 1)).TrimEnd('\0');
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static double Lap(Stopwatch watch)
    {
        var ms = watch.Elapsed.TotalMilliseconds;
        watch.Restart();
        return ms;
    }

    private sealed class PrinterHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public PrinterHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle() => NativeMethods.ClosePrinter(handle);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        public IntPtr ServerName;
        public IntPtr PrinterName;
        public IntPtr ShareName;
        public IntPtr PortName;
        public IntPtr DriverName;
        public IntPtr Comment;
        public IntPtr Location;
        public IntPtr DevMode;
        public IntPtr SepFile;
        public IntPtr PrintProcessor;
        public IntPtr Datatype;
        public IntPtr Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    private static class NativeMethods
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinterW(string printerName, out PrinterHandle handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDocPrinterW(PrinterHandle handle, int level, ref DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(PrinterHandle handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(PrinterHandle handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(PrinterHandle handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(PrinterHandle handle, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPrinterW(PrinterHandle handle, int level, IntPtr buffer, int size, out int needed);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDefaultPrinterW(char[]? buffer, ref int size);
    }
}
