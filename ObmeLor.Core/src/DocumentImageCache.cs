/*
 * Keeps a per-type disk cache of documents, one file per ID, in a folder built from the
 * application path, the database ID and a tag. CachedDocument frames each file as ID, cache time
 * and then the document's own data, and its header read lets the document skip its full body.
 * DocumentCache tracks cached IDs and a queue of IDs still to fetch. Ensure and EnsureStrict fill
 * the queue and start a background Process loop when none is running; that loop loads each ID
 * through the subclass's LoadDocument and writes it with Add. GetDocument serves from disk first
 * and falls back to LoadDocument.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Clients;

namespace ObmeLor.Core;

/// <summary>
/// Wraps a cached document together with its ID and the time at which it was cached.
/// </summary>
public class CachedDocument<T> : ISerializeBinary where T : ICachedDocument, new()
{
    public Guid ID { get; set; }
    public DateTime CachedAt { get; set; }
    public T Document { get; set; }

    private CachedDocument()
    {
    }


    public CachedDocument(T document)
    {
        // File names are built from the ID, so a document with an empty ID is rejected here.
        if (document.ID == Guid.Empty)
        {
            throw new Exception("Cannot cache document with no ID");
        }

        ID = document.ID;
        CachedAt = DateTime.Now;
        Document = document;
    }

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        // Write order must match DeserializeBinary: ID, cache time, then the document's own
        // fields.
        SerializationUtils.Write(writer, ID);
        SerializationUtils.Write(writer, CachedAt);
        Document.SerializeBinary(writer);
    }

    private void DeserializeBinary(CoreBinaryReader reader, bool full)
    {
        ID = SerializationUtils.ReadGuid(reader);
        CachedAt = SerializationUtils.ReadDateTime(reader);
        Document = new T();
        Document.DeserializeBinary(reader, full);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        DeserializeBinary(reader, true);
    }

    public static CachedDocument<T> ReadHeader(Stream stream)
    {
        var result = new CachedDocument<T>();
        // Passing full as false lets the document stop after its header fields, avoiding a full
        // read when only ID and CachedAt are needed.
        result.DeserializeBinary(new CoreBinaryReader(stream, BinarySerializationSettings.Latest), false);
        return result;
    }

    public static CachedDocument<T> ReadFull(Stream stream)
    {
        var result = new CachedDocument<T>();
        result.DeserializeBinary(new CoreBinaryReader(stream, BinarySerializationSettings.Latest), true);
        return result;
    }

}

public abstract class DocumentCache<T> : IDocumentCache where T : class, ICachedDocument, new()
{

    /// <summary>
    /// Used as a concurrent set: only keys are read, and every value stored is 0.
    /// </summary>
    public ConcurrentDictionary<Guid, byte> CachedDocuments { get; set; } = new();

    public ConcurrentDictionary<Guid, byte> UncachedDocuments { get; set; } = new();

    private bool _processing = false;

    public abstract TimeSpan MaxAge { get; }

    public string Tag { get; set; }

    protected abstract T? LoadDocument(Guid id);

    private object _processingLock = new object();

    public DocumentCache(string tag)
    {
        Tag = tag;
        EnsureCacheFolder();
        // Rebuilds the cached set from existing files; a file whose header fails to read is logged
        // and left out of the set, not deleted.
        LoadCurrentCache();
    }

    private void LoadCurrentCache()
    {
        foreach (var file in Directory.EnumerateFiles(GetFolder()).Where(x => Path.GetExtension(x) == ".document"))
        {
            try
            {
                using var stream = File.OpenRead(file);
                var header = CachedDocument<T>.ReadHeader(stream);
                CachedDocuments.TryAdd(header.ID, 0);
            }
            catch (Exception ex)
            {
                CoreUtils.LogException("", ex, "Error loading cache");
            }
        }
    }

    private void EnsureCacheFolder()
    {
        Directory.CreateDirectory(GetFolder());
    }

    private string GetFolder()
    {
        return Path.Combine(CoreUtils.GetPath(), ClientFactory.DatabaseID.ToString(), "_documentcache", Tag);
    }

    private string GetFileName(Guid documentID)
    {
        return Path.Combine(GetFolder(), $"{documentID}.document");
    }

    public bool Has(Guid id)
    {
        return CachedDocuments.ContainsKey(id);
    }

    public T? GetDocument(Guid id)
    {
        var filename = GetFileName(id);

        // A file on disk is used even if the ID is not in CachedDocuments; only when none exists
        // is the document loaded and then written to the cache.
        if (File.Exists(filename))
        {
            using var stream = File.OpenRead(filename);
            return CachedDocument<T>.ReadFull(stream).Document;
        }
        var loaded = LoadDocument(id);
        if(loaded != null)
            Add(loaded);
        return loaded;
    }

    public void Add(T document)
    {

        var cached = new CachedDocument<T>(document);

        // FileMode.Create overwrites any earlier file for the same ID, and the ID is marked cached
        // only after the write completes.
        using (var stream = File.Open(GetFileName(cached.ID), FileMode.Create))
        {
            cached.WriteBinary(stream, BinarySerializationSettings.Latest);
        }

        CachedDocuments.TryAdd(cached.ID, 0);
    }

    public void Remove(Guid id)
    {
        // File.Delete does not throw for a missing file, so removing an uncached ID just drops it
        // from both sets.
        File.Delete(GetFileName(id));
        UncachedDocuments.TryRemove(id, out _);
        CachedDocuments.TryRemove(id, out _);
    }

    protected CachedDocument<T> GetHeader(Guid id)
    {
        using (var stream = File.OpenRead(GetFileName(id)))
        {
            return CachedDocument<T>.ReadHeader(stream);
        }
    }

    protected CachedDocument<T> GetFull(Guid id)
    {
        using (var stream = File.OpenRead(GetFileName(id)))
        {
            return CachedDocument<T>.ReadFull(stream);
        }
    }

    private void Process()
    {
        try
        {
            _processing = true;

            while (true)
            {
                Guid nextID;
                // Picking the next ID and clearing _processing share the lock with
                // CheckProcessing, so an ID queued while the loop is stopping still gets a new
                // worker.
                lock (_processingLock)
                {
                    // FirstOrDefault gives Guid.Empty when the queue is empty; Ensure and
                    // EnsureStrict skip empty IDs, so they never queue one.
                    nextID = UncachedDocuments.Keys.FirstOrDefault();
                    if (nextID == Guid.Empty)
                    {
                        _processing = false;
                        break;
                    }
                }

                var document = LoadDocument(nextID);
                if (document == null)
                {
                    Logger.Send(LogType.Error, "", $"Document {nextID} cannot be cached since it does not exist.");
                }
                else
                {
                    Add(document);
                }

                // The ID is dequeued whether or not it loaded, so a missing document is not
                // retried until it is queued again.
                UncachedDocuments.TryRemove(nextID, out _);
            }
        }
        catch (Exception ex)
        {
            CoreUtils.LogException("", ex);
            // After an exception the rest of the queue stays as is and is picked up by the next
            // CheckProcessing call.
            _processing = false;
        }
    }

    public void Ensure(System.Collections.Generic.IEnumerable<Guid> documentIDs)
    {
        foreach (var documentID in documentIDs)
        {
            if (documentID == Guid.Empty)
                continue;
            if (!CachedDocuments.ContainsKey(documentID))
            {
                UncachedDocuments.TryAdd(documentID, 0);
            }
        }

        CheckProcessing();
    }

    public void EnsureStrict(System.Collections.Generic.IList<Guid> documentIDs)
    {
        foreach (var documentID in documentIDs)
        {
            if (documentID == Guid.Empty)
                continue;
            if (!CachedDocuments.ContainsKey(documentID))
            {
                UncachedDocuments.TryAdd(documentID, 0);
            }
        }
        // After queuing, every cached document not in the list is deleted from disk and from the
        // cached set; e.g. cached {A,B} with list {B,C} removes A and queues C.
        ClearWhere(x => !documentIDs.Contains(x));
        CheckProcessing();
    }

    private void CheckProcessing()
    {
        lock (_processingLock)
        {
            if (!_processing && UncachedDocuments.Any())
            {
                _processing = true;
                Task.Run(Process);
            }
        }
    }

    private void ClearWhere(Func<Guid,bool> predicate)
    {
        var removeIDs = new System.Collections.Generic.List<Guid>();
        foreach (var docID in CachedDocuments.Keys)
        {
            if (predicate(docID))
            {
                File.Delete(GetFileName(docID));
                removeIDs.Add(docID);
            }
        }

        foreach (var id in removeIDs)
        {
            CachedDocuments.TryRemove(id, out _);
        }
    }
    public void ClearOld()
    {
        ClearWhere(docID =>
        {
            var file = GetFileName(docID);

            if (File.Exists(file))
            {
                using var stream = File.OpenRead(file);
                var document = CachedDocument<T>.ReadHeader(stream);
                // e.g. with a MaxAge of seven days, a document cached eight days ago is removed;
                // an ID whose file is missing also counts as stale.
                return DateTime.Now - document.CachedAt > MaxAge;
            }
            return true;
        });
    }
    public void Clear()
    {
        // Deletes by folder contents rather than by the tracked set, so files that failed to load
        // at startup are removed too.
        foreach (var file in Directory.EnumerateFiles(GetFolder()).Where(x => Path.GetExtension(x) == ".document"))
        {
            File.Delete(file);
        }

        CachedDocuments.Clear();
        UncachedDocuments.Clear();
    }
}
