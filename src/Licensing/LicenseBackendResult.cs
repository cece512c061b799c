/*
 * Holds response flags, a message, a failure code and an optional license. ExpiresAt and
 * DaysRemaining read from that license and are null when it is absent.
 */
using pridevio.Models;

namespace pridevio.Licensing;

public sealed record LicenseBackendResult
{
    public bool Success { get; init; }
    public bool IsValid { get; init; }
    public bool Revoked { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? FailureCode { get; init; }
    public License? License { get; set; }

    public DateTime? ExpiresAt => License?.ExpiresAt;

    public int? DaysRemaining => License?.GetRemainingDays();
}
