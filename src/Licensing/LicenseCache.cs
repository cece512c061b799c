using System.Text.Json.Serialization;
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
        KeyRejectedKind = source.KeyRejectedKind;
        KeyRejectedMessage = source.KeyRejectedMessage;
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

    /// <summary>
    /// Вердикт сервера о самом ключе (Revoked или Invalid): держится без связи и после перезапуска,
    /// пока сервер не ответит иначе. Без вердикта поле не пишется, и файл остаётся в формате 1.5.1.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LicenseStateKind? KeyRejectedKind { get; set; }

    /// <summary>Текст вердикта, который показывается вместо стандартного.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KeyRejectedMessage { get; set; }
}
