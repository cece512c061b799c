using pridevio.Helpers;

namespace pridevio.Licensing;

/// <summary>
/// Короткая подпись состояния лицензии для строки статуса: «активна», если лицензия действует
/// (в том числе без связи), иначе «не активна».
/// </summary>
public static class LicenseStateLabelMapper
{
    public static string MapForUi(LicenseState state)
        => state.IsLicensed ? Messages.LicenseDialog.StatusActive : Messages.LicenseDialog.StatusInactive;
}
