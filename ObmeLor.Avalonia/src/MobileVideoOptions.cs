/*
 * Options base for video sources; it adds nothing to MobileDocumentOptions.
 */
namespace ObmeLor.Avalonia;

public abstract class MobileVideoOptions<T> : MobileDocumentOptions<T>
    where T : MobileDocumentSource;
