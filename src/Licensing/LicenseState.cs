/*
 * Describes a license status as a kind, a message, optional expiry and last-check times, and an
 * attention flag, all fixed at construction. Derived properties sort kinds into licensed, offline
 * and hard-loss groups and turn the expiry into whole days. Static factories decide which fields
 * each kind carries.
 */
namespace pridevio.Licensing;

public sealed class LicenseState
{
    public LicenseState(
        LicenseStateKind kind,
        string message,
        DateTime? expiresAt = null,
        DateTime? lastChecked = null,
        bool requiresAttention = false)
    {
        Kind = kind;
        Message = message;
        ExpiresAt = expiresAt;
        LastCheckedAt = lastChecked;
        RequiresAttention = requiresAttention;
    }

    public LicenseStateKind Kind { get; }
    public string Message { get; }
    public DateTime? ExpiresAt { get; }
    public DateTime? LastCheckedAt { get; }
    public bool RequiresAttention { get; }

    /// <summary>
    /// Both offline kinds still count as licensed, while Activating, NetworkError and ServerError
    /// do not.
    /// </summary>
    public bool IsLicensed => Kind is LicenseStateKind.ActiveOnline
        or LicenseStateKind.ActiveOffline
        or LicenseStateKind.OfflineGrace;

    public bool IsOffline => Kind is LicenseStateKind.ActiveOffline
        or LicenseStateKind.OfflineGrace;

    public bool IsRevoked => Kind == LicenseStateKind.Revoked;

    /// <summary>
    /// Static, so a bare kind can be tested without building a state. Activating, NetworkError and
    /// ServerError are not hard losses.
    /// </summary>
    public static bool IsHardLossKind(LicenseStateKind kind) =>
        kind is LicenseStateKind.NotActivated
            or LicenseStateKind.Revoked
            or LicenseStateKind.Expired
            or LicenseStateKind.Invalid;

    public bool IsHardLoss => IsHardLossKind(Kind);

    /// <summary>
    /// Partial days round up and past expiry stops at zero. For example, 1.2 days left gives 2, an
    /// expiry 3 hours ago gives 0, and no expiry gives int.MaxValue.
    /// </summary>
    public int RemainingDays =>
        ExpiresAt.HasValue
            ? Math.Max((int)Math.Ceiling((ExpiresAt.Value - DateTime.UtcNow).TotalDays), 0)
            : int.MaxValue;

    public static LicenseState NotActivated(string message) =>
        new(LicenseStateKind.NotActivated, message);

    public static LicenseState Activating(string message) =>
        new(LicenseStateKind.Activating, message);

    public static LicenseState ActiveOnline(string message, DateTime? expiresAt, DateTime? lastChecked) =>
        new(LicenseStateKind.ActiveOnline, message, expiresAt, lastChecked);

    /// <summary>
    /// hasRequiredOnlineCheck becomes RequiresAttention. It defaults to false here, but
    /// OfflineGrace makes callers pass it.
    /// </summary>
    public static LicenseState ActiveOffline(string message, DateTime? expiresAt, DateTime? lastChecked, bool hasRequiredOnlineCheck = false) =>
        new(LicenseStateKind.ActiveOffline, message, expiresAt, lastChecked, hasRequiredOnlineCheck);

    public static LicenseState OfflineGrace(string message, DateTime? expiresAt, DateTime? lastChecked, bool hasRequiredOnlineCheck) =>
        new(LicenseStateKind.OfflineGrace, message, expiresAt, lastChecked, hasRequiredOnlineCheck);

    public static LicenseState Expired(string message, DateTime? expiresAt) =>
        new(LicenseStateKind.Expired, message, expiresAt, null, true);

    /// <summary>
    /// Revoked, Invalid and ServerError carry no dates, so RemainingDays gives int.MaxValue for
    /// them, while NetworkError keeps both times.
    /// </summary>
    public static LicenseState Revoked(string message) =>
        new(LicenseStateKind.Revoked, message, null, null, true);

    public static LicenseState Invalid(string message) =>
        new(LicenseStateKind.Invalid, message, null, null, true);

    public static LicenseState NetworkError(string message, DateTime? expiresAt, DateTime? lastChecked) =>
        new(LicenseStateKind.NetworkError, message, expiresAt, lastChecked, true);

    public static LicenseState ServerError(string message) =>
        new(LicenseStateKind.ServerError, message, null, null, true);
}
