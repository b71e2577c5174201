/*
 * Abstract options base tied to a MobileDocumentSource type by its type parameter.
 */
namespace ObmeLor.Avalonia;

public abstract class MobileDocumentOptions<T> : IMobileDocumentOptions
    where T : MobileDocumentSource
{
    protected MobileDocumentOptions()
    {
    }
}
