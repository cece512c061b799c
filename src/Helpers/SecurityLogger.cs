namespace pridevio.Helpers;

/// <summary>Маскирование ключа лицензии и ID устройства для логов: видны только последние 4 символа.</summary>
public static class SecurityLogger
{
    public static string MaskLicenseKey(string? licenseKey) => Mask(licenseKey);

    public static string MaskDeviceId(string? deviceId) => Mask(deviceId);

    private static string Mask(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length > 4 ? new string('*', value.Length - 4) + value[^4..] : value;
    }
}
