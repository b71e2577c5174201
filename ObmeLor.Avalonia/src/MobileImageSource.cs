/*
 * Base for image sources that applies image options to a finished document, converting it to PDF
 * only when the PDF option is explicitly true.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia;

public abstract class MobileImageSource<TSource, TOptions> : MobileDocumentSource<TOptions>
    where TOptions : MobileImageOptions<TSource>, new()
    where TSource : MobileDocumentSource
{
    protected MobileImageSource(TOptions? options) : base(options)
    {
    }

    protected override void ApplyOptions(MobileDocument document)
    {
        if (Options == null) return;
        
        if(Options.PDF == true)
            document.ConvertToPDF();
    }
}
