using pridevio.Models;
using pridevio.Services;

namespace pridevio.Windows.LabelEditor;

/// <summary>The printer/profile/client environment the editor needs but does not own.</summary>
internal sealed record LabelEditorContext(
    PrintService Print,
    ProfileType Profile,
    int WidthMm,
    int HeightMm,
    bool Landscape,
    bool Rotate180,
    int Density,
    bool PrintDate,
    bool QrEnabled,
    PrintSpeedMode Mode,
    string ModeReason,
    string PrinterName,
    LabelLayoutSettings Layouts,
    Func<string?> LicenseProblem,
    /// <summary>
    /// Resolves the print speed mode and its reason for this profile. Null when the caller
    /// cannot provide it.
    /// </summary>
    Func<(PrintSpeedMode Mode, string Reason)>? ResolveMode = null,
    /// <summary>
    /// Further profiles whose printed labels are covered by this editor.
    /// </summary>
    IReadOnlyList<ProfileType>? ExtraProfiles = null)
{
    /// <summary>
    /// The key of the saved layout, made of width × height × orientation.
    /// </summary>
    public string SetKey => LabelLayoutSettings.KeyFor(WidthMm, HeightMm, Landscape);

    /// <summary>True when the QR block is part of what this editor's profile prints.</summary>
    public bool QrPrinted => QrEnabled && (Profile == ProfileType.Ozon ||
                                           (ExtraProfiles?.Contains(ProfileType.Ozon) is true));
}
