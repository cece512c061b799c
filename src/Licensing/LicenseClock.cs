namespace pridevio.Licensing;

/// <summary>
/// Время лицензии всегда сравнивается в UTC. Значение без вида (Unspecified) приходит
/// с сервера и считается UTC.
/// </summary>
public static class LicenseClock
{
    public static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    public static DateTime ToLocal(DateTime value) => ToUtc(value).ToLocalTime();

    /// <summary>Срок истёк, если он задан и не позже текущего момента.</summary>
    public static bool HasEnded(DateTime? expiresAt, DateTime nowUtc) =>
        expiresAt.HasValue && ToUtc(expiresAt.Value) <= ToUtc(nowUtc);
}
