namespace pridevio.Licensing;

/// <summary>Хранилище кэша лицензии на диске.</summary>
public interface ILicenseStore
{
    Task<LicenseCache?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(LicenseCache cache, CancellationToken ct = default);
    Task ResetAsync(CancellationToken ct = default);
}
