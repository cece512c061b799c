/*
 * QR module matrix for the printed labels. The symbol itself is made by the QRCoder package;
 * this helper only hands back its dark modules as a square bool[row, column] without the quiet
 * zone, since the label layout draws its own quiet zone around the code.
 */
using QRCoder;

namespace pridevio.Helpers;

internal static class QrCode
{
    /// <summary>
    /// Dark modules of the smallest symbol that holds <paramref name="payload"/> (error correction
    /// M), indexed [row, column], quiet zone excluded; null for an empty payload or one too long
    /// for any QR version.
    /// </summary>
    public static bool[,]? Encode(string? payload)
    {
        if (string.IsNullOrEmpty(payload))
        {
            return null;
        }

        QRCodeData data;
        try
        {
            using var generator = new QRCodeGenerator();
            data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        }
        catch (QRCoder.Exceptions.DataTooLongException)
        {
            return null;
        }

        using (data)
        {
            var rows = data.ModuleMatrix;
            var side = ModulesOf(data.Version);
            // The package's matrix carries a quiet zone of equal width on every side.
            var border = (rows.Count - side) / 2;
            var modules = new bool[side, side];
            for (var y = 0; y < side; y++)
            {
                var row = rows[y + border];
                for (var x = 0; x < side; x++)
                {
                    modules[y, x] = row[x + border];
                }
            }

            return modules;
        }
    }

    /// <summary>Modules per side of a QR symbol of the given version: 21 for version 1.</summary>
    public static int ModulesOf(int version) => 17 + 4 * version;
}
