/*
 * Describes each reportable setting: how to read its value from a UsageSource bundling app
 * settings, printer settings and environment, its default (optionally per profile), and its
 * reporting options. The report section, identifier and editability all derive from Kind, so
 * changing a setting's Kind moves it to another section and changes its Id.
 */
using System;
using System.Collections.Generic;
using pridevio.Models;

namespace pridevio.Services.Usage;

public sealed record UsageSource(AppSettings Settings, PrinterSettings Printer, UsageEnvironment Env);

public sealed class UsageSetting
{
    public required string Name { get; init; }
    public required UsageKind Kind { get; init; }
    public UsageValueType Type { get; init; }
    public Func<UsageSource, object?>? Get { get; init; }
    public Func<AppSettings, ProfileType, object?>? GetForProfile { get; init; }
    public Func<UsageSource, string?>? GetRaw { get; init; }
    public object? Default { get; init; }
    public IReadOnlyDictionary<string, object?>? DefaultByProfile { get; init; }
    /// <summary>
    /// Looks up the profile's code in DefaultByProfile and falls back to Default when the map is
    /// absent or lacks that code.
    /// </summary>
    public object? DefaultFor(ProfileType profile) =>
        DefaultByProfile is not null && DefaultByProfile.TryGetValue(UsageRegistry.ProfileCode(profile), out var value)
            ? value
            : Default;
    public IReadOnlyList<string>? Values { get; init; }
    public string? Profiles { get; init; }
    public string? Caption { get; init; }
    public string? Group { get; init; }
    public string Since { get; init; } = "1.4.1";
    public string? DiagName { get; init; }
    public string? Reason { get; init; }
    public bool IsVersion { get; init; }
    public string? TouchWith { get; init; }
    public bool Sensitive { get; init; }
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public bool InHash { get; init; } = true;
    public bool Candidate { get; init; } = true;
    public int MaxLength { get; init; }
    public bool Collapse { get; init; }
    public bool KeepTail { get; init; }
    public int DropOrder { get; init; }

    public override string ToString() => Id;

    /// <summary>
    /// Ui and PerProfile share the settings section; any kind not listed maps to excluded.
    /// </summary>
    public string Section => Kind switch
    {
        UsageKind.Ui or UsageKind.PerProfile => "settings",
        UsageKind.Printer => "printer",
        UsageKind.Print => "print",
        UsageKind.Env => "env",
        UsageKind.Paths => "paths",
        UsageKind.Hidden => "hidden",
        UsageKind.Top => "usage",
        _ => "excluded",
    };

    /// <summary>
    /// Settings kinds split on Candidate into ui and detail; all others use the lower-cased kind
    /// name, so Printer gives printer.
    /// </summary>
    public string AdminKind => Kind switch
    {
        UsageKind.Ui or UsageKind.PerProfile => Candidate ? "ui" : "detail",
        _ => Kind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Example: a Printer setting named Darkness gets the Id printer:Darkness, which ToString also
    /// returns.
    /// </summary>
    public string Id => $"{Section}:{Name}";

    /// <summary>
    /// Only the kinds that map to the settings section count as touchable.
    /// </summary>
    public bool Touchable => Kind is UsageKind.Ui or UsageKind.PerProfile;
}
