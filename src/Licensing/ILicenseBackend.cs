namespace pridevio.Licensing;

/// <summary>Сервер лицензий: активация, проверка и отвязка ключа от устройства.</summary>
public interface ILicenseBackend
{
    Task<LicenseBackendResult> ActivateAsync(string licenseKey, string deviceId, LicenseActivationContext context, CancellationToken ct = default);
    Task<LicenseBackendResult> VerifyAsync(string licenseKey, string deviceId, LicenseActivationContext context, CancellationToken ct = default);
    Task<bool> ResetAsync(string licenseKey, string deviceId, CancellationToken ct = default);
}
