// Stand-in for Syncfusion.Windows.PdfViewer (Syncfusion.PdfViewer.WPF, paid and not served): a PDF renderer, so a plain stand-in that loads the document through the Syncfusion.Pdf stand-in and keeps the viewer's settings; it draws no pages and prints an empty document.
using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Syncfusion.Pdf.Parsing;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.PdfViewer")]

namespace Syncfusion.Windows.PdfViewer
{
    public enum PdfViewerCursorMode { SelectTool, HandTool, MarqueeZoom }
    public enum ZoomMode { Default, FitWidth, FitPage }
    public enum PdfViewerPrintSize { ActualSize, Fit }

    public class PrinterSettings
    {
        public PdfViewerPrintSize PageSize { get; set; }
        public bool ShowPrintStatusDialog { get; set; } = true;
    }

    public class InkAnnotationSettings { public Color InkColor { get; set; } = Colors.Red; }
    public class LineAnnotationSettings { public Color LineColor { get; set; } = Colors.Red; }
    public class RectangleAnnotationSettings { public Color RectangleColor { get; set; } = Colors.Red; }
    public class CircleAnnotationSettings { public Color CircleColor { get; set; } = Colors.Red; }

    public class FreeTextAnnotationSettings
    {
        public float FontSize { get; set; } = 12;
        public Color FontColor { get; set; } = Colors.Black;
    }

    public class PdfDocumentView : Control
    {
        public enum PdfViewerAnnotationMode { None, Inkannotation, Lineannotation, Rectangleannotation, Circleannotation, Freetextannotation }

        private sealed class ZoomCommand(PdfDocumentView view, double factor) : ICommand
        {
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => view.LoadedDocument != null;
            public void Execute(object? parameter) { view.ZoomMode = ZoomMode.Default; view.ZoomPercentage *= factor; }
        }

        public PdfDocumentView()
        {
            IncreaseZoomCommand = new ZoomCommand(this, 1.25);
            DecreaseZoomCommand = new ZoomCommand(this, 0.8);
        }

        public PdfLoadedDocument? LoadedDocument { get; private set; }
        public bool IsDocumentEdited { get; set; }
        public string ReferencePath { get; set; } = "";
        public ZoomMode ZoomMode { get; set; }
        public double ZoomPercentage { get; set; } = 100;
        public PdfViewerCursorMode CursorMode { get; set; }
        public PdfViewerAnnotationMode AnnotationMode { get; set; }
        public PrinterSettings PrinterSettings { get; } = new();
        public InkAnnotationSettings InkAnnotationSettings { get; } = new();
        public LineAnnotationSettings LineAnnotationSettings { get; } = new();
        public RectangleAnnotationSettings RectangleAnnotationSettings { get; } = new();
        public CircleAnnotationSettings CircleAnnotationSettings { get; } = new();
        public FreeTextAnnotationSettings FreeTextAnnotationSettings { get; } = new();
        public ICommand IncreaseZoomCommand { get; }
        public ICommand DecreaseZoomCommand { get; }

        /// <summary>The document to print: the stand-in renders no pages, so it is empty.</summary>
        public IDocumentPaginatorSource PrintDocument => new FixedDocument();

        public void Load(Stream stream)
        {
            stream.Position = 0;
            LoadedDocument = new PdfLoadedDocument(stream);
            IsDocumentEdited = false;
        }

        public void Load(PdfLoadedDocument document) { LoadedDocument = document; IsDocumentEdited = false; }

        public void Unload(bool clearUndoHistory = false) { LoadedDocument = null; IsDocumentEdited = false; }
    }
}
