/*
 * Pairs a MobileDocument with optional thumbnail bytes; the document is fixed after construction,
 * while the thumbnail can be replaced.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules
{
    public class StockTransactionImage
    {
        public MobileDocument Document { get; private set; }
        public byte[]? Thumbnail { get; set; }

        public StockTransactionImage(MobileDocument document, byte[]? thumbnail)
        {
            Document = document;
            Thumbnail = thumbnail;
        }
    }
}
