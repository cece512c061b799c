/*
 * Captures a Graphics object's transform, page unit, page scale and resolution as one value with
 * record equality.
 */
using System;

namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        private readonly record struct DeviceMapping(int M11, int M12, int M21, int M22, int Dx, int Dy,
                                                      System.Drawing.GraphicsUnit PageUnit, int PageScale, int DpiX, int DpiY)
        {
            public static DeviceMapping Of(System.Drawing.Graphics g)
            {
                // Graphics.Transform returns a new Matrix, so it is disposed after its six
                // elements are read.
                using var mtx = g.Transform;
                var e = mtx.Elements;
                // Floats are stored as bit patterns, so equality is exact: 0.0f and -0.0f differ,
                // while NaNs with identical bits compare equal.
                return new(
                    BitConverter.SingleToInt32Bits(e[0]), BitConverter.SingleToInt32Bits(e[1]),
                    BitConverter.SingleToInt32Bits(e[2]), BitConverter.SingleToInt32Bits(e[3]),
                    BitConverter.SingleToInt32Bits(e[4]), BitConverter.SingleToInt32Bits(e[5]),
                    g.PageUnit,
                    BitConverter.SingleToInt32Bits(g.PageScale),
                    BitConverter.SingleToInt32Bits(g.DpiX), BitConverter.SingleToInt32Bits(g.DpiY));
            }
        }
    }
}
