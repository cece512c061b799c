/*
 * Holds one captured frame's raw and preprocessed bitmaps with its recognized text, confidence,
 * time and id.
 */
using System;

namespace pridevio.Services;

internal sealed class DiagnosticFrame : IDisposable
{
    public System.Drawing.Bitmap? RawImage { get; set; }
    public System.Drawing.Bitmap? PreprocessedImage { get; set; }
    public string? OcrValue { get; set; }
    public float Confidence { get; set; }
    public DateTime Timestamp { get; set; }
    public int FrameId { get; set; }

    /// <summary>
    /// Setting both bitmaps to null after disposal makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        RawImage?.Dispose();
        PreprocessedImage?.Dispose();
        RawImage = null;
        PreprocessedImage = null;
    }
}
