namespace pridevio.Services.Usage;

/// <summary>
/// Pure (no I/O) policy helpers for turning a raw printer driver name and port
/// string into a stable, low-cardinality fact (<see cref="PortClass"/>) and an
/// "is this a print-to-file virtual device" boolean (<see cref="IsVirtual"/>).
/// </summary>
public static class UsagePrinterFacts
{
    public static IReadOnlyList<string> PortClasses { get; } =
        new[] { "usb", "com", "lpt", "tcp", "wsd", "file", "other" };

    /// <summary>Classifies a raw printer port string into <see cref="PortClasses"/>.</summary>
    /// <remarks>
    /// Only the first comma-separated part of the port string is classified
    /// (e.g. <c>"FILE:,USB001"</c> is classified by <c>"FILE:"</c>).
    /// <para>
    /// A network printer's port name may be the device's address
    /// (e.g. <c>"192.168.1.100"</c>) rather than a <c>"TCP"</c>-containing
    /// label, so <see cref="LooksLikeHostAddress"/> is checked here too.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<string> WindowsDefaultValues { get; } =
        new[] { "same", "other", "none", "unknown" };

    public static string? PortClass(string? port)
    {
        if (string.IsNullOrWhiteSpace(port))
            return null;
        var first = port!.Split(',')[0].Trim();
        if (first.Length == 0)
            return null;
        if (StartsWith(first, "USB") || StartsWith(first, "DOT4"))
            return "usb";
        if (StartsWith(first, "COM"))
            return "com";
        if (StartsWith(first, "LPT"))
            return "lpt";
        if (StartsWith(first, "WSD"))
            return "wsd";
        if (StartsWith(first, "FILE:") || StartsWith(first, "PORTPROMPT:") || StartsWith(first, "NUL")
            || StartsWith(first, "XPSPORT:"))
            return "file";
        if (StartsWith(first, "IP_") || first.Contains("TCP", StringComparison.OrdinalIgnoreCase)
            || LooksLikeHostAddress(first))
            return "tcp";
        return "other";
    }

    /// <summary>True iff <paramref name="driver"/>/<paramref name="port"/> look
    /// like a "print to file"/print-preview device (PDF/XPS/fax/OneNote-family
    /// driver names or file-like port prefixes) rather than real paper output.</summary>
    public static bool IsVirtual(string? driver, string? port)
    {
        var d = driver ?? string.Empty;
        var p = port ?? string.Empty;
        foreach (var keyword in new[] { "PDF", "XPS", "OneNote", "Fax" })
            if (d.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return true;
        return StartsWith(p, "PORTPROMPT:") || StartsWith(p, "NUL")
            || StartsWith(p, "SHRFAX:") || StartsWith(p, "XPSPORT:")
            || StartsWith(p, "FILE:");
    }

    private static bool StartsWith(string value, string prefix)
        => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <remarks>
    /// Every character must be one of <c>[A-Za-z0-9.:_-]</c> (no <c>\</c>, no <c>/</c>)
    /// and the whole string must contain at least one <c>.</c>.  Not a full
    /// address validator.
    /// </remarks>
    private static bool LooksLikeHostAddress(string p)
        => p.Count(c => c == '.') >= 1
           && p.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == ':' || c == '_');
}
