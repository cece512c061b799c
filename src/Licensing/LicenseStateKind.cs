namespace pridevio.Licensing;

/// <summary>Состояние лицензии; фабрики — в <see cref="LicenseState"/>.</summary>
public enum LicenseStateKind
{
    NotActivated,
    Activating,
    ActiveOnline,
    ActiveOffline,
    OfflineGrace,
    Expired,
    Revoked,
    Invalid,
    NetworkError,
    ServerError,
}
