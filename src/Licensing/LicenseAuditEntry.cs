/*
 * Records one UTC-timestamped event with its name and free-text details.
 */
namespace pridevio.Licensing;

public sealed record LicenseAuditEntry(DateTime OccurredAtUtc, string Event, string Details);
