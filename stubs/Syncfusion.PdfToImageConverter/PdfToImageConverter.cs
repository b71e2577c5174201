// Stand-in for Syncfusion.PdfToImageConverter (paid and not served): renders the pages of a PDF to PNG streams, handed on to PDFtoImage.
using System.Drawing;
using PDFtoImage;

namespace Syncfusion.PdfToImageConverter
{
    public class PdfToImageConverter : IDisposable
    {
        private readonly byte[] _pdf;

        public PdfToImageConverter(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            _pdf = copy.ToArray();
            using var input = new MemoryStream(_pdf);
            PageCount = Conversion.GetPageCount(input, false);
        }

        public int PageCount { get; }

        public Stream Convert(int pageIndex, bool isSkipAnnotations, bool isAntialias)
            => Render(pageIndex, new RenderOptions(WithAnnotations: !isSkipAnnotations, AntiAliasing: isAntialias ? PdfAntiAliasing.All : PdfAntiAliasing.None));

        public Stream Convert(int pageIndex, SizeF customSize, bool keepAspectRatio, bool isSkipAnnotations, bool isAntialias)
            => Render(pageIndex, new RenderOptions(Width: (int)customSize.Width, Height: (int)customSize.Height, WithAspectRatio: keepAspectRatio,
                WithAnnotations: !isSkipAnnotations, AntiAliasing: isAntialias ? PdfAntiAliasing.All : PdfAntiAliasing.None));

        public Stream[] Convert(int startPageIndex, int endPageIndex, bool isSkipAnnotations, bool isAntialias)
            => Pages(startPageIndex, endPageIndex).Select(i => Convert(i, isSkipAnnotations, isAntialias)).ToArray();

        public Stream[] Convert(int startPageIndex, int endPageIndex, SizeF customSize, bool keepAspectRatio, bool isSkipAnnotations, bool isAntialias)
            => Pages(startPageIndex, endPageIndex).Select(i => Convert(i, customSize, keepAspectRatio, isSkipAnnotations, isAntialias)).ToArray();

        private static IEnumerable<int> Pages(int start, int end) => end < start ? Enumerable.Empty<int>() : Enumerable.Range(start, end - start + 1);

        private Stream Render(int pageIndex, RenderOptions options)
        {
            using var input = new MemoryStream(_pdf);
            var output = new MemoryStream();
            Conversion.SavePng(output, input, pageIndex, false, null, options);
            output.Position = 0;
            return output;
        }

        /// <summary>
        /// Releases nothing here, as only bytes are held; Syncfusion's converter frees its loaded
        /// document.
        /// </summary>
        public void Dispose() { }
    }
}
