/*
 * Describes a label's size and orientation plus optional frame adjustments, giving frame offsets
 * already flipped for 180-degree rotation.
 */
namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        private readonly record struct LabelGeometry(bool Landscape, bool Rotate180, int WidthMm, int HeightMm,
                                                      pridevio.Models.LabelSet Set, int SettingsWidthMm = 0, int SettingsHeightMm = 0)
        {
            /// <summary>
            /// HasFrame and HasEdits are false when Set is null, because the property patterns fail
            /// on null.
            /// </summary>
            public bool HasFrame => Set is { HasFrame: true };
            /// <summary>
            /// Offsets are in tenths of a millimetre; Rotate180 negates them, so a dx of 15 becomes
            /// -15, and without a frame the offset is 0.
            /// </summary>
            public int FrameDxTenthMm =>
                Set is { HasFrame: true } ? (Rotate180 ? -Set.Frame.DxTenthMm : Set.Frame.DxTenthMm) : 0;
            public int FrameDyTenthMm =>
                Set is { HasFrame: true } ? (Rotate180 ? -Set.Frame.DyTenthMm : Set.Frame.DyTenthMm) : 0;
            /// <summary>
            /// Without a frame the scale is the neutral FullScalePercent.
            /// </summary>
            public int FrameScalePercent =>
                Set is { HasFrame: true } ? Set.Frame.ScalePercent : FullScalePercent;
            public bool HasEdits =>
                Set is { HasEdits: true };
        }
    }
}
