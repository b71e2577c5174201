/*
 * Video source base whose ApplyOptions does nothing, so captured video is returned as read.
 */
namespace ObmeLor.Avalonia;

public abstract class MobileVideoSource<TSource, TOptions>(TOptions options) : MobileDocumentSource<TOptions>(options)
    where TSource : MobileDocumentSource
    where TOptions : MobileVideoOptions<TSource>, new()
{
    protected override void ApplyOptions(MobileDocument document)
    {
    }
}
