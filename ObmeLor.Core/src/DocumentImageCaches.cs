/*
 * Keeps one shared instance per document cache type in a static dictionary, so Clear and ClearOld
 * can sweep every registered cache at once. DocumentCachedDocument is the cached form of a
 * Document: a timestamp header followed by the full document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ObmeLor.Core;

public static class DocumentCaches
{
    private static readonly Dictionary<Type, IDocumentCache?> Caches = new();

    public static void RegisterAll()
    {

        // IsAssignableFrom covers interfaces, so this filter matches every concrete class that
        // implements IDocumentCache.
        foreach (var type in CoreUtils.TypeList(x => !x.IsAbstract && !x.IsGenericType && typeof(IDocumentCache).IsAssignableFrom(x)))
        {
            // Activator.CreateInstance needs a public parameterless constructor, and
            // Dictionary.Add throws if a type is already registered, so running this twice, or
            // after RegisterCache or GetOrRegister for a type it also finds, throws.
            Caches.Add(type, Activator.CreateInstance(type) as IDocumentCache);
        }
    }

    public static void RegisterCache<T>() where T : IDocumentCache, new()
    {
        Caches.Add(typeof(T), new T());
    }

    public static T? GetOrRegister<T>() where T : class, IDocumentCache, new()
    {
        if (!Caches.TryGetValue(typeof(T), out var result))
        {
            result = new T();
            Caches.Add(typeof(T), result);
        }
        return result as T;
    }

    public static void Clear()
    {
        foreach (var cache in Caches.Values)
        {
            cache?.Clear();
        }
    }

    public static void ClearOld()
    {
        foreach (var cache in Caches.Values)
        {
            cache?.ClearOld();
        }
    }
}

public class DocumentCachedDocument : ICachedDocument
{
    public DateTime TimeStamp { get; set; }

    public Document? Document { get; set; }

    /// <summary>
    /// After a header-only read Document is null, so ID is Guid.Empty; the cache takes the ID from
    /// its own header instead.
    /// </summary>
    public Guid ID => Document?.ID ?? Guid.Empty;

    public DocumentCachedDocument()
    {

    }

    public DocumentCachedDocument(Document document)
    {
        Document = document;
        TimeStamp = document.TimeStamp;
    }

    public void DeserializeBinary(CoreBinaryReader reader, bool full)
    {
        TimeStamp = SerializationUtils.ReadDateTime(reader);

        if (full)
            Document = SerializationUtils.ReadObject<Document>(reader);
    }

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        SerializationUtils.Write(writer, TimeStamp);

        if (Document == null)
            throw new Exception("Cannot serialize incomplete CachedDocument");

        SerializationUtils.WriteObject(writer, Document);
    }
}
