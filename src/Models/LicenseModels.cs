/*
 * Defines JSON-mapped records for licence, user, error and update responses, plus the state
 * carried through a setup wizard. License gets validity and remaining days from its expiry through
 * Licensing.LicenseClock. UpdateInfo decides whether a server release is newer than the running
 * assembly by comparing padded four-part versions first and suffixes second. The wizard types only
 * carry values between steps.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;

namespace pridevio.Models;

public sealed class License
{
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("activatedAt")] public DateTime? ActivatedAt { get; set; }
    [JsonPropertyName("expiresAt")] public DateTime? ExpiresAt { get; set; }
    [JsonPropertyName("durationDays")] public int DurationDays { get; set; }
    [JsonPropertyName("deviceId")] public string? DeviceId { get; set; }
    [JsonPropertyName("isActive")] public bool IsActive { get; set; }
    [JsonPropertyName("lastOnlineCheck")] public DateTime? LastOnlineCheck { get; set; }
    [JsonPropertyName("user")] public UserInfo? User { get; set; }
    [JsonPropertyName("isTrial")] public bool? IsTrial { get; set; }
    [JsonPropertyName("priceMonthly")] public int? PriceMonthlyRub { get; set; }
    [JsonPropertyName("priceYearly")] public int? PriceYearlyRub { get; set; }

    /// <summary>
    /// Valid only when the flag is set and LicenseClock.HasEnded reports that the expiry has not
    /// passed at the current UTC time.
    /// </summary>
    public bool IsValid() => IsActive && !Licensing.LicenseClock.HasEnded(ExpiresAt, DateTime.UtcNow);

    /// <summary>
    /// With an expiry, returns the whole days left rounded up and floored at 0, so 1.2 days left
    /// gives 2 and a past expiry gives 0; without one, returns DurationDays when positive, else 0.
    /// </summary>
    public int GetRemainingDays()
    {
        if (ExpiresAt is not null)
        {
            var days = (int)Math.Ceiling((Licensing.LicenseClock.ToUtc(ExpiresAt.Value) - DateTime.UtcNow).TotalDays);
            return Math.Max(0, days);
        }
        return DurationDays <= 0 ? 0 : DurationDays;
    }
}

public sealed class UserInfo
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("company")] public string? Company { get; set; }
}

public sealed class ApiErrorResponse
{
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("deviceLocked")] public bool DeviceLocked { get; set; }
}

public sealed class UpdateInfo
{
    /// <summary>
    /// Both fields are process-wide; _versionSuffix is set from outside through VersionSuffix and
    /// compared against ServerVersionSuffix in IsNewer.
    /// </summary>
    private static string? _currentVersion;
    private static string? _versionSuffix;

    [JsonPropertyName("version")] public string Version { get; set; } = "1.0.0";
    [JsonPropertyName("serverVersionSuffix")] public string ServerVersionSuffix { get; set; } = "";
    [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }
    [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("json_url")] public string? JsonUrl { get; set; }
    [JsonPropertyName("is_required")] public bool IsRequired { get; set; }
    [JsonPropertyName("expectedSha256")] public string? ExpectedSha256 { get; set; }
    [JsonPropertyName("expectedFileSize")] public long ExpectedFileSize { get; set; }

    public static string CurrentVersion
    {
        get
        {
            // Reads the first three parts of the assembly version once and caches them, falling
            // back to "1.0.0" when the assembly has no version.
            if (_currentVersion is null)
                _currentVersion = typeof(UpdateInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
            return _currentVersion;
        }
    }

    public static string VersionSuffix
    {
        get => _versionSuffix ?? "";
        set => _versionSuffix = value;
    }

    /// <summary>
    /// Adds the suffix after a hyphen only when it isn't blank, e.g. "2.3.1-beta".
    /// </summary>
    public static string FullVersionString =>
        string.IsNullOrWhiteSpace(VersionSuffix) ? CurrentVersion : $"{CurrentVersion}-{VersionSuffix}";

    /// <summary>
    /// If either version fails to parse, the result is false. Equal numbers fall through to the
    /// suffix check, so "2.1" against "2.1.0" is decided by the suffixes.
    /// </summary>
    public bool IsNewer()
    {
        var serverVer = Norm(Version);
        if (!System.Version.TryParse(serverVer, out var a)) return false;

        var localVer = Norm(CurrentVersion);
        if (!System.Version.TryParse(localVer, out var b)) return false;

        var cmp = a.CompareTo(b);
        if (cmp != 0) return cmp > 0;

        return CompareSuffix(ServerVersionSuffix, VersionSuffix) > 0;
    }

    private static string Norm(string v)
    {
        var parts = (v ?? "0").Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 4) parts.Add("0");
        return string.Join('.', parts.Take(4));
    }

    /// <summary>
    /// A blank suffix ranks above any non-blank one, so a server release without a suffix counts as
    /// newer than a local "beta". Two non-blank suffixes compare ordinally ignoring case, so "rc"
    /// beats "beta".
    /// </summary>
    private static int CompareSuffix(string a, string b)
    {
        var aEmpty = string.IsNullOrWhiteSpace(a);
        var bEmpty = string.IsNullOrWhiteSpace(b);
        if (aEmpty && bEmpty) return 0;
        if (aEmpty) return 1;
        if (bEmpty) return -1;
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class WizardContext
{
    public string? LicenseKey { get; set; }
    public bool LicenseActivated { get; set; }
    public string? SelectedPrinter { get; set; }
    public bool TestPrintCompleted { get; set; }
    public Rectangle? CaptureArea { get; set; }
    public bool CaptureAreaSelected { get; set; }
    public ProfileType SelectedProfile { get; set; }
}

public sealed class WizardResult
{
    public bool Completed { get; set; }
    /// <summary>
    /// Context starts as a new instance, so it is non-null unless a caller assigns null.
    /// </summary>
    public WizardContext Context { get; set; } = new();
}
