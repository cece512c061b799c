using System.Drawing;
using System.Drawing.Imaging;
using pridevio.Services;
using Xunit;

namespace pridevio.Tests.Sources;

/// <summary>
/// The manual profile's reading chain on a picture the test draws and stores as PNG:
/// ImagePreprocessor → TesseractOcrService (legacy engine, shipped tessdata) → OcrStabilizer.
/// </summary>
public sealed class OcrPipelineTests
{
    /// <summary>A screen crop with the number, dark on light or light on dark, as a PNG.</summary>
    internal static Bitmap DrawCellPng(string text, bool darkTheme)
    {
        using var canvas = new Bitmap(160, 48);
        using (var g = Graphics.FromImage(canvas))
        {
            g.Clear(darkTheme ? Color.FromArgb(30, 30, 40) : Color.White);
            using var font = new Font("DejaVu Sans", 22, FontStyle.Bold, GraphicsUnit.Pixel);
            g.DrawString(text, font, darkTheme ? Brushes.White : Brushes.Black, 20, 10);
        }

        var png = new MemoryStream();
        canvas.Save(png, ImageFormat.Png);
        png.Position = 0;
        return new Bitmap(png);
    }

    [Theory]
    [InlineData("4581", false, "4581")]
    [InlineData("36-2", true, "36-2")]
    // a leading zero is not a cell number: the reading is refused, nothing is confirmed
    [InlineData("0127", false, null)]
    public void DrawnNumber_ComesOutOfTheChainAsThatNumber(string drawn, bool darkTheme, string? expected)
    {
        using var ocr = new TesseractOcrService();
        var stabilizer = new OcrStabilizer();
        var confirmed = new List<string>();
        stabilizer.StableValueReady += confirmed.Add;

        for (var frame = 0; frame < 2; frame++)
        {
            using var png = DrawCellPng(drawn, darkTheme);
            using var prepared = ImagePreprocessor.Preprocess(png);
            Assert.NotNull(prepared);
            Assert.False(prepared!.LooksEmpty);
            var (value, confidence, _) = ocr.RecognizeDigitsWithRetry(prepared.Image);
            stabilizer.ProcessValue(value, confidence);
        }

        Assert.Equal(expected is null ? Array.Empty<string>() : new[] { expected }, confirmed);
    }

    [Fact]
    public void Stabilizer_PrintsOnlyTwoEqualFramesInARow_AndNotAgainWhileShown()
    {
        var stabilizer = new OcrStabilizer();
        var printed = new List<string>();
        stabilizer.StableValueReady += printed.Add;

        // a one-frame misreading is replaced by the next candidate
        foreach (var frame in new[] { "111", "112", "112" })
            stabilizer.ProcessValue(frame);
        Assert.Equal(new[] { "112" }, printed);

        // still on screen, and back after a short flicker: no second label
        stabilizer.ProcessValue("112");
        stabilizer.ProcessValue(null);
        stabilizer.ProcessValue("112");
        stabilizer.ProcessValue("112");
        Assert.Equal(new[] { "112" }, printed);

        // a blank frame between two readings breaks the confirmation
        stabilizer.ProcessValue("205");
        stabilizer.ProcessValue(null);
        stabilizer.ProcessValue("205");
        Assert.Equal(new[] { "112" }, printed);
        stabilizer.ProcessValue("205");
        Assert.Equal(new[] { "112", "205" }, printed);
    }

    [Fact]
    public void Preprocess_BlankCrop_LooksEmpty()
    {
        using var blank = new Bitmap(160, 48);
        using (var g = Graphics.FromImage(blank))
            g.Clear(Color.White);
        using var prepared = ImagePreprocessor.Preprocess(blank);
        Assert.True(prepared!.LooksEmpty);
    }
}
