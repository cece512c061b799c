using pridevio.Models;

namespace pridevio.Licensing;

public sealed class LicenseCache
{
    public LicenseCache()
    {
    }

    public LicenseCache(LicenseCache source)
    {
        License = source.License;
        StateKind = source.StateKind;
        IntegrityHash = source.IntegrityHash;
        CachedAtUtc = source.CachedAtUtc;
        LastOnlineCheckUtc = source.LastOnlineCheckUtc;
        OfflineFailureCount = source.OfflineFailureCount;
        IntegrityCheck = source.IntegrityCheck;
        SavedAtUtc = source.SavedAtUtc;
        OfflineChecksum = source.OfflineChecksum;
        MinimumSupportedVersion = source.MinimumSupportedVersion;
    }

    public License? License { get; set; }
    public LicenseStateKind StateKind { get; set; }
    public string IntegrityHash { get; set; } = string.Empty;
    public DateTime CachedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastOnlineCheckUtc { get; set; }
    public int OfflineFailureCount { get; set; }
    public string? IntegrityCheck { get; set; }
    public DateTime? SavedAtUtc { get; set; }
    public string? OfflineChecksum { get; set; }

    public string? MinimumSupportedVersion { get; set; }
}
