/*
 * Keeps new form documents as "{id}.formdocument" files in a local cache folder and, while Run's
 * loop is active, uploads one waiting file per second as a server Document, deleting the file
 * after its save. Loads read the cached file first and otherwise query the Document whose FileName
 * matches, so a document resolves the same way before and after upload. Subclasses supply the
 * folder and the connection check.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public abstract class DigitalFormDocumentHandler: IDigitalFormDocumentHandler
{
    /// <summary>
    /// Static, so it is shared by all instances and holds the callback of the most recently
    /// constructed handler.
    /// </summary>
    private static Action<bool>? _status;
    private CancellationTokenSource? _cancel;
    
    protected abstract string CachePath { get; }
    
    private static string FileName(Guid id)
    {
        return $"{id}.formdocument";
    }
    
    public byte[] LoadDocument(Guid id)
    {
        var path = Path.Combine(CachePath, FileName(id));
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        // Gives null when no Document matches; DigitalFormDocumentFactory turns that into an empty
        // array.
        return new Client<Document>().Query(Filter<Document>.Where(x => x.FileName).IsEqualTo(FileName(id))).Rows.FirstOrDefault()?.Get<Document, byte[]>(x => x.Data)!;
    }
    public async Task<byte[]> LoadDocumentAsync(Guid id)
    {
        var path = Path.Combine(CachePath, FileName(id));
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
        // Unlike the synchronous path, only the Data column is requested.
        var docs = await Client.QueryAsync<Document>(Filter<Document>.Where(x => x.FileName).IsEqualTo(FileName(id)),
            Columns.None<Document>().Add(x => x.Data), null, CoreRange.All);
        var doc = docs.Rows.FirstOrDefault();
        return doc?.Get<Document, byte[]>(x => x.Data)!;
    }

    public Guid SaveDocument(byte[] data)
    {
        var id = Guid.NewGuid();
        File.WriteAllBytes(Path.Combine(CachePath, FileName(id)), data);
        return id;
    }

    public void Stop()
    {
        if (_cancel != null)
        {
            _cancel.Cancel();
            _cancel = null;
        }
    }

    protected DigitalFormDocumentHandler(Action<bool> status)
    {
        _status = status;
    }

    public void Run()
    {
        // Stopping first means a second Run call cancels the earlier loop instead of leaving two
        // loops polling.
        Stop();
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        Task.Run(() =>
        {
            bool? lastStatus = null;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var path = Directory.Exists(CachePath)
                        ? Directory.EnumerateFiles(CachePath, "*.formdocument").FirstOrDefault()
                        : null;
                    
                    var status = !string.IsNullOrWhiteSpace(path);
                    // The callback fires only on change: true while at least one file waits, false
                    // once the folder is empty or missing.
                    if (lastStatus != status)
                    {
                        lastStatus = status;
                        _status?.Invoke(status);
                    }
                    
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && IsConnected)
                    {
                        var bytes = File.ReadAllBytes(path);
                        var doc = new Document()
                        {
                            FileName = Path.GetFileName(path),
                            Data = bytes,
                            CRC = CoreUtils.CalculateCRC(bytes),
                            TimeStamp = DateTime.Now,
                            Created = DateTime.Now,
                            CreatedBy = ClientFactory.UserID
                        };
                        // Saving before deleting means a failed save keeps the file, and it is
                        // retried on a later pass after the exception is logged.
                        new Client<Document>().Save(doc, "Uploaded from Mobile Device");
                        File.Delete(path);
                    }
                }
                catch (Exception e)
                {
                    CoreUtils.LogException("", e);
                }

                // Cancellation is checked only between passes, so Stop can take about a second to
                // end the loop.
                Thread.Sleep(1000);
            }
        }, token);
    }
    
    protected abstract bool IsConnected { get; }
}
