namespace ObmeLor.Avalonia;

/// <summary>
/// Marks an option set that a document source can be configured with.
/// </summary>
public interface IMobileDocumentOptions
{
}
