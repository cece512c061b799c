/*
 * Builds a PrintService without running its constructor and gives tests reflection access to its
 * private members. Create allocates an uninitialized object, then Set writes each field the
 * service reads. These are the printer settings (58 x 40 mm unless the callback changes them), the
 * history, the job queue, a one-slot gate, a lock, the printer-info caches, the TSPL capability
 * service and four resolvers. Call and Get invoke private methods and read their results.
 * ParseTspl takes a built TSPL payload apart.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using pridevio.Models;
using pridevio.Services;
using Xunit;

namespace pridevio.Tests.Printing;

/// <summary>
/// A PrintService for tests. Its constructor cannot run off Windows: the field initializer asks
/// the WinUI DispatcherQueue of the thread (a Windows-only API) and the constructor starts the
/// print worker. So the object is made without them and given the same field values the
/// constructor sets (settings, queue, gate, resolvers); everything else is the service's own code.
/// Private members are reached by name.
/// </summary>
internal static class PrintServiceHarness
{
    /// <summary>
    /// Matches members of any visibility, static or instance.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static PrintService Create(
        Action<Models.PrinterSettings>? settings = null,
        Func<bool>? licensed = null,
        PrintFilterSettings? filter = null,
        PrintSpeedMode mode = PrintSpeedMode.BitmapTspl,
        ProfileType profile = ProfileType.Wildberries)
    {
        // No constructor or field initializer runs, so every field is zero or null until Set
        // assigns it.
        var service = (PrintService)RuntimeHelpers.GetUninitializedObject(typeof(PrintService));
        var cfg = new Models.PrinterSettings { PrinterName = "TSC TE200", LabelWidthMm = 58, LabelHeightMm = 40, PrintAcceptanceTime = false };
        // The callback edits the default settings before they are stored.
        settings?.Invoke(cfg);
        var hist = new ObservableCollection<PrintHistoryItem>();
        Set(service, "_cfg", cfg);
        Set(service, "_hist", hist);
        // PrintHistory is an auto-property, so Set reaches it through its
        // <PrintHistory>k__BackingField field.
        Set(service, "PrintHistory", new ReadOnlyObservableCollection<PrintHistoryItem>(hist));
        // Passed as BlockingCollection<object>. Set replaces it with a collection of the service's
        // own element type, backed by a ConcurrentQueue.
        Set(service, "_printQueue", new System.Collections.Concurrent.BlockingCollection<object>());
        // Initial and maximum count of 1, so only one print runs at a time.
        Set(service, "_printExecutionGate", new SemaphoreSlim(1, 1));
        Set(service, "_lastPrintedLock", new object());
        Set(service, "_printerInfo", new ConcurrentDictionary<string, PrinterDriverInfo?>(StringComparer.OrdinalIgnoreCase));
        Set(service, "_printerInfoPending", new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
        Set(service, "_tsplCapabilityService", new TsplCapabilityService());
        Set(service, "_printSpeedModeResolver", (Func<PrintSpeedMode>)(() => mode));
        Set(service, "_filterSettingsResolver", (Func<PrintFilterSettings>)(() => filter ?? new PrintFilterSettings()));
        // Licensed unless the test passes a delegate that returns false.
        Set(service, "_isLicensedResolver", licensed ?? (() => true));
        Set(service, "_profileResolver", (Func<ProfileType>)(() => profile));
        return service;
    }

    public static int QueuedJobs(PrintService service) => service.QueuedJobs;

    public static object? Call(object target, string name, params object?[] args)
    {
        // Single throws when no method, or more than one, has this name and argument count. Static
        // methods are invoked with a null target.
        var method = target.GetType().GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        return method.Invoke(method.IsStatic ? null : target, args);
    }

    public static object? Get(object target, string name)
    {
        var type = target.GetType();
        // A field is tried first, then a property. A name that matches neither ends in an
        // exception.
        return (object?)type.GetField(name, Any)?.GetValue(target) ?? type.GetProperty(name, Any)!.GetValue(target);
    }

    /// <summary>A TSPL job split into its command lines and its one BITMAP's raw rows.</summary>
    public sealed record TsplJob(List<string> Commands, int X, int Y, int WidthBytes, int Height, byte[] Bits, string Tail)
    {
        /// <summary>Ink dot (a cleared bit) at canvas x, y.</summary>
        public bool Ink(int x, int y)
        {
            // Converts canvas coordinates to a bitmap column and row. Points outside the bitmap
            // count as no ink, so callers can probe neighbours beyond its edge.
            int col = x - X, row = y - Y;
            if (col < 0 || row < 0 || col >= WidthBytes * 8 || row >= Height) return false;
            // Each row is WidthBytes long, and the most significant bit is the leftmost dot. For
            // example, col 10 reads byte 1 with mask 0x80 >> 2 = 0x20. A cleared bit means ink.
            return (Bits[row * WidthBytes + (col >> 3)] & (0x80 >> (col & 7))) == 0;
        }
    }

    public static TsplJob ParseTspl(byte[] payload)
    {
        // ASCII decoding keeps one character per byte, so string indices equal payload offsets.
        var text = Encoding.ASCII.GetString(payload);
        int bitmapAt = text.IndexOf("BITMAP ", StringComparison.Ordinal);
        Assert.True(bitmapAt >= 0, "no BITMAP command");
        // Everything before BITMAP is the header, split on CRLF into commands with empty entries
        // dropped.
        var head = text[..bitmapAt].Split("\r\n", StringSplitOptions.RemoveEmptyEntries).ToList();
        int argsEnd = bitmapAt;
        // Walks past the five commas of "BITMAP x,y,widthBytes,height,mode,". argsEnd stops one
        // past the fifth comma, where the raw bytes begin.
        for (int commas = 0; commas < 5; argsEnd++)
            if (text[argsEnd] == ',') commas++;
        // Skips "BITMAP " (7 characters) and the final comma, then parses the five numbers.
        var numbers = text[(bitmapAt + 7)..(argsEnd - 1)].Split(',').Select(int.Parse).ToArray();
        // Only mode 0 is accepted.
        Assert.Equal(0, numbers[4]);
        // The raw length is the width in bytes times the height. For example, 58 bytes x 320 rows
        // gives 18,560 bytes.
        int length = numbers[2] * numbers[3];
        var bits = payload.AsSpan(argsEnd, length).ToArray();
        // The text after the raw bytes, such as the PRINT command.
        var tail = Encoding.ASCII.GetString(payload, argsEnd + length, payload.Length - argsEnd - length);
        return new TsplJob(head, numbers[0], numbers[1], numbers[2], numbers[3], bits, tail);
    }

    private static void Set(object target, string name, object value)
    {
        var type = target.GetType();
        // A plain field is tried first, then the backing field of an auto-property with the same
        // name.
        var field = type.GetField(name, Any) ?? type.GetField($"<{name}>k__BackingField", Any)!;
        // Applies only when the types differ and the field is a BlockingCollection<T>.
        if (field.FieldType != value.GetType() && field.FieldType.IsGenericType
            && field.FieldType.GetGenericTypeDefinition() == typeof(System.Collections.Concurrent.BlockingCollection<>))
        {
            // The queue's element type is the service's private PrintJob.
            var queueType = field.FieldType;
            var inner = typeof(ConcurrentQueue<>).MakeGenericType(queueType.GetGenericArguments()[0]);
            // Builds new BlockingCollection<T>(new ConcurrentQueue<T>()) and discards the value
            // that was passed.
            value = Activator.CreateInstance(queueType, Activator.CreateInstance(inner))!;
        }
        field.SetValue(target, value);
    }
}
