// Stand-in for Syncfusion.OCRProcessor (Syncfusion.PDF.OCR.WPF, paid and not served): an OCR
// engine over Tesseract, which is not here, so a plain stand-in that holds its settings and
// recognises no text.
using System.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.OCRProcessor;

public enum PageSegMode { OsdOnly, AutoOsd, AutoOnly, Auto, SingleColumn, SingleBlockVertText, SingleBlock, SingleLine, SingleWord, CircleWord, SingleChar, SparseText, SparseTextOsd }

public class OCRSettings
{
    public string Language { get; set; } = "eng";
    public PageSegMode PageSegment { get; set; } = PageSegMode.Auto;
}

public class OCRProcessor(string tesseractPath)
{
    public string TesseractPath { get; } = tesseractPath;
    public OCRSettings Settings { get; } = new();
    public PdfFont? UnicodeFont { get; set; }

    /// <summary>The text in the image: none, since no OCR engine is here.</summary>
    public string PerformOCR(Bitmap image, string tessDataPath) => string.Empty;
}
