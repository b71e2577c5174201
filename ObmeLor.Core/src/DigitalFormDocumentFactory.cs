using System;
using System.Threading.Tasks;

namespace ObmeLor.Core;

public static class DigitalFormDocumentFactory
{
    /// <summary>
    /// Only the last handler given to Init is kept. Handler throws until Init has been called,
    /// whereas Run and Stop do nothing before Init.
    /// </summary>
    private static IDigitalFormDocumentHandler? _handler;
    

    public static void Init<THandler>(THandler handler)
       where THandler: IDigitalFormDocumentHandler
    {
        _handler = handler;
    }
    
    public static IDigitalFormDocumentHandler Handler => _handler ?? throw new Exception("Digital form document handler uninitialised.");

    public static void Run()
    {
        _handler?.Run();
    }

    public static void Stop()
    {
        _handler?.Stop();
    }

    /// <summary>
    /// The callback runs on the caller's synchronization context, so it must be called from a
    /// thread that has one, such as a UI thread. If the load fails, the error is logged and the
    /// callback does not run.
    /// </summary>
    public static void LoadDocument(Guid id, Action<byte[]> callback)
    {
        LoadDocumentAsync(id).ContinueWith(task =>
        {
            if (task.IsFaulted)
                Logger.Send(LogType.Error, "", $"Error loading document {id}: {task.Exception?.GetBaseException().Message}");
            else
                callback(task.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public static Task<byte[]> LoadDocumentAsync(Guid id)
    {
        // A document that is not found comes back as an empty array, never null.
        return Handler.LoadDocumentAsync(id).ContinueWith(task => task.Result ?? Array.Empty<byte>());
    }
    
    public static byte[] LoadDocument(Guid id)
    {
        return Handler.LoadDocument(id) ?? Array.Empty<byte>();
    }
    
    public static Guid SaveDocument(byte[] data)
    {
        return Handler.SaveDocument(data);
    }
}
