/*
 * Stand-in for the TesseractOCR package, which no registry serves: only the members that
 * Services/TesseractOcrService.cs calls (Engine, Pix.Image, Enums, the page's Text and
 * MeanConfidence). Recognition is done by the served Tesseract 5.2.0 package, which this file hands
 * every call on to; it is compiled into the program (src/pridevio.csproj).
 */
using System;

namespace TesseractOCR.Enums
{
    /// <summary>Engine of Tesseract; TesseractOnly is the legacy engine.</summary>
    public enum EngineMode
    {
        TesseractOnly = global::Tesseract.EngineMode.TesseractOnly,
        LstmOnly = global::Tesseract.EngineMode.LstmOnly,
        TesseractAndLstm = global::Tesseract.EngineMode.TesseractAndLstm,
        Default = global::Tesseract.EngineMode.Default,
    }

    /// <summary>Page layout analysis mode.</summary>
    public enum PageSegMode
    {
        SingleBlock = global::Tesseract.PageSegMode.SingleBlock,
        SingleLine = global::Tesseract.PageSegMode.SingleLine,
        SingleWord = global::Tesseract.PageSegMode.SingleWord,
    }
}

namespace TesseractOCR.Pix
{
    /// <summary>Leptonica image loaded from encoded bytes (PNG, BMP, TIFF…).</summary>
    public sealed class Image : IDisposable
    {
        internal global::Tesseract.Pix Native { get; }

        private Image(global::Tesseract.Pix native) => Native = native;

        public static Image LoadFromMemory(byte[] bytes) => new(global::Tesseract.Pix.LoadFromMemory(bytes));

        public void Dispose() => Native.Dispose();
    }
}

namespace TesseractOCR
{
    /// <summary>Result of one recognition; must be disposed before the engine processes again.</summary>
    public sealed class Page : IDisposable
    {
        private readonly global::Tesseract.Page _page;

        internal Page(global::Tesseract.Page page) => _page = page;

        public string Text => _page.GetText();

        public float MeanConfidence => _page.GetMeanConfidence();

        public void Dispose() => _page.Dispose();
    }

    /// <summary>One Tesseract engine over a tessdata folder and a model name.</summary>
    public sealed class Engine : IDisposable
    {
        private readonly global::Tesseract.TesseractEngine _engine;

        public Engine(string dataPath, string language, Enums.EngineMode engineMode)
            => _engine = new global::Tesseract.TesseractEngine(dataPath, language, (global::Tesseract.EngineMode)engineMode);

        public Enums.PageSegMode DefaultPageSegMode
        {
            get => (Enums.PageSegMode)_engine.DefaultPageSegMode;
            set => _engine.DefaultPageSegMode = (global::Tesseract.PageSegMode)value;
        }

        public bool SetVariable(string name, string value) => _engine.SetVariable(name, value);

        /// <summary>
        /// The served wrapper exposes no call for this. The caller runs the engine with
        /// classify_enable_adaptive_matcher and classify_enable_learning off, so the adaptive
        /// classifier never takes anything in and there is nothing to clear.
        /// </summary>
        public void ClearAdaptiveClassifier()
        {
        }

        public Page Process(Pix.Image image) => new(_engine.Process(image.Native));

        public void Dispose() => _engine.Dispose();
    }
}
