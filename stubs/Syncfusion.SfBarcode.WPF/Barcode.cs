// Stand-in for Syncfusion's barcode control (Syncfusion.SfBarcode.WPF, paid and not served): a barcode renderer, so a plain stand-in that holds the text, symbology and quiet zone; it draws no code.
using System.Windows.Controls;
using System.Windows.Markup;
using Syncfusion.UI.Xaml.Barcode.Helper;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Controls.Barcode")]

namespace Syncfusion.UI.Xaml.Controls.Barcode
{
    public enum BarcodeSymbolType { Code128A, Code128B, Code128C, Code39, QRBarcode, DataMatrix }

    public class SfBarcode : Control
    {
        public string Text { get; set; } = "";
        public BarcodeSymbolType Symbology { get; set; }
        public QuietZone QuietZone { get; } = new();
    }
}

namespace Syncfusion.UI.Xaml.Barcode.Helper
{
    /// <summary>The blank margin around the code, in modules.</summary>
    public class QuietZone
    {
        public double All { get; set; }
    }
}
