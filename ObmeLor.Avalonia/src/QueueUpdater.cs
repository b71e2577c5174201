/*
 * Keeps entities edited offline in a queue, persisted as one file per entity in a folder, and
 * sends them to the server when the host is connected. Each file holds the entity as serialized
 * when it was added, plus a map of edited property values. Loading replays those edits onto a
 * freshly deserialized copy. The updater registers with the host on construction and unregisters
 * on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Clients;

namespace ObmeLor.Avalonia;

public class CoreRepositoryChangedEventArgs : EventArgs
{
    public CoreRepositoryChangedEventArgs()
    {
    }
}

/// <summary>
/// Persisted record for one queued entity. The ID names its file, and Changes maps each property
/// name to its latest value, so repeated edits of one property keep one entry.
/// </summary>
public class QueueUpdaterState
{
    public Guid ID { get; set; }
    public string OriginalState { get; set; }
    public Dictionary<string, object?> Changes { get; set; } = new Dictionary<string, object?>();
    
    public bool DisableUpdates { get; set; } = false;
}


public class QueueUpdater<TEntity> : IDisposable, IQueueUpdater<TEntity>
    where TEntity : Entity, IPersistent, IRemotable, new()
{
    private string _path;
    
    private IModelHost _host;
    
    /// <summary>
    /// The file name is the state ID with the entity type name as its extension, e.g. {guid}.Job
    /// for an entity type named Job; LoadCache searches by the same extension.
    /// </summary>
    private static string StateFile(Guid id) => $"{id}.{typeof(TEntity).Name.Split('.').Last()}";
    
    /// <summary>
    /// Lookups by entity throw for entities that were never added or loaded.
    /// </summary>
    private Dictionary<TEntity, QueueUpdaterState> _cache = new();

    public QueueUpdater(IModelHost host, string path)
    {
        _host = host;
        _path = path;
        LoadCache();
        _host.AddUpdateQueue(this);
    }

    public void Add(TEntity entity)
    {
        var state = new QueueUpdaterState();
        state.ID = Guid.NewGuid();
        state.OriginalState = Serialization.Serialize(entity);
        Save(state);
        _cache[entity] = state;
        Track(entity);
    }

    private void Track(TEntity entity)
    {
        // Every edit rewrites the whole state file with the newest value stored under the property
        // name.
        entity.PropertyEdited += (sender, args) =>
        {
            var state = _cache[entity];
            state.Changes[args.PropertyName] = entity.GetPropertyValue(args.PropertyName);
            Save(state);
        };
    }

    public void Update(TEntity entity, Action<TEntity> action)
    {
        var state = _cache[entity];
        state.DisableUpdates = true;
        action(entity);
        Save(state);
        state.DisableUpdates = false;
    }

    private void Save(QueueUpdaterState state)
    {
        var json = Serialization.Serialize(state);
        File.WriteAllText(Path.Combine(_path, StateFile(state.ID)), json);
    }

    public TEntity[] Items => _cache.Keys.ToArray();

    private void LoadCache()
    {
        _cache.Clear();
        // Files whose name is not a GUID, that are blank, or that fail to deserialize are skipped
        // silently.
        foreach (var file in Directory.GetFiles(_path, "*."+ typeof(TEntity).Name.Split('.').Last()))
        {
            if (Guid.TryParse(Path.GetFileNameWithoutExtension(file), out Guid index))
            {
                var json = File.ReadAllText(file);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var state = Serialization.Deserialize<QueueUpdaterState>(json);
                    if (state != null)
                    {
                        var item = Serialization.Deserialize<TEntity>(state.OriginalState);
                        if (item != null)
                        {
                            // Replays the stored edits on top of the original snapshot, so the
                            // entity comes back with its last edited values.
                            foreach (var change in state.Changes)
                                item.SetPropertyValue(change.Key, change.Value);

                            _cache[item] = state;
                            Track(item);
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Handles only the first item with changes per call, and only when the host reports
    /// Connected.
    /// </summary>
    public void ProcessQueue()
    {
        var item = Items.FirstOrDefault(x => x.IsChanged());
        if (item != null && _host.Status == ConnectionStatus.Connected)
        {
            new Client<TEntity>().Save(item, "Updated from Mobile Device");
            // The saved entity is the new snapshot, with nothing left to replay.
            var state = _cache[item];
            state.OriginalState = Serialization.Serialize(item);
            state.Changes.Clear();
            Save(state);
        }
    }

    public void Dispose()
    {
        _host.RemoveUpdateQueue(this);
    }
}
