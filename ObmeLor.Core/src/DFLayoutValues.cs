#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Stores the forms data that should be save to the server and the generic blobs that
/// make up the attachments.
/// </summary>
public class DFSaveStorage
{
    /// <summary>
    /// Flat field values keyed by field code, with sub-values as "code.sub".
    /// </summary>
    public Dictionary<string, object?> FormData { get; private set; }
    public Dictionary<string, object?> BlobData { get; private set; }

    public DFSaveStorage(Dictionary<string, object?>? formData = null, Dictionary<string, object?>? blobData = null)
    {
        FormData = formData ?? new Dictionary<string, object?>();
        BlobData = blobData ?? new Dictionary<string, object?>();
    }

    /// <summary>
    /// Return the number of form keys
    /// </summary>
    public int Count() => FormData.Count();

    /// <summary>
    /// Add a simple data value to the form
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    public void AddValue(string key, object? value) => FormData[key] = value;

    /// <summary>
    /// Large values go into BlobData under a fresh GUID and the form keeps only that GUID; a null
    /// value writes nothing, leaving any earlier entry in place.
    /// </summary>
    public void AddBlobValue(string key, object? value)
    {
        if (value is not null)
        {
            // Every call makes a new GUID, so saving again leaves the old blob in BlobData.
            var id = Guid.NewGuid().ToString();
            BlobData[id] = value;
            FormData[key] = id;
        }
    }

    public object? GetValue(string key) => FormData.GetValueOrDefault(key);

    public DFSaveStorageEntry GetEntry(string key) => new DFSaveStorageEntry(this, key);

    /// <summary>
    /// The same dictionaries are passed on, so loading the result swaps GUIDs for blobs in FormData
    /// itself.
    /// </summary>
    public DFLoadStorage ToLoadStorage()
    {
        return new DFLoadStorage(FormData, BlobData);
    }
}

/// <summary>
/// This class sits on top of the DFSaveStorage class to provide easy adding of properties and blobs
/// for a specific field.
/// </summary>
public class DFSaveStorageEntry
{
    private readonly DFSaveStorage storage;
    private readonly string key;
    
    public DFSaveStorageEntry(DFSaveStorage storage, string key)
    {
        this.storage = storage;
        this.key = key;
    }

    public object? GetValue() => storage.GetValue(key);
    /// <summary>
    /// Sub-keys are joined with a dot, so a field code containing a dot can collide with another
    /// field's sub-key.
    /// </summary>
    public object? GetValue(string subKey) => storage.GetValue(key + "." + subKey);

    public void SetValue(object? value) => storage.AddValue(key, value);
    public void AddValue(string subKey, object? value) => storage.AddValue(key + "." + subKey, value);

    public void SetBlobValue(object? value) => storage.AddBlobValue(key, value);
    public void AddBlobValue(string subKey, object? value) => storage.AddBlobValue(key + "." + subKey, value);
}

/// <summary>
/// A convenient wrapper around the raw data used to store and reload the form data.
/// </summary>
public class DFLoadStorage
{

    /// <summary>
    /// No blob data, so GUID strings stay as they are.
    /// </summary>
    public DFLoadStorage() : this(new Dictionary<string, object?>(), null)
    {
    }
    
    /// <summary>
    /// Contains the arbitrary field data keyed on field code
    /// </summary>
    public Dictionary<string, object?> FormData { get; private set; } = new();

    public DFLoadStorage(Dictionary<string, object?> formData, Dictionary<string, object?>? blobData)
    {
        Load(formData, blobData);
    }

    /// <summary>
    /// Keeps the given dictionary itself rather than a copy; blob replacement changes the caller's
    /// dictionary.
    /// </summary>
    public void Load(Dictionary<string, object?> formData, Dictionary<string, object?>? blobData)
    {
        // Load the data into a local variable
        FormData = formData;

        // Replace id's with blob data if provided
        if (blobData is not null)
        {
            // Changes are gathered first because assigning into a dictionary while enumerating it
            // throws.
            var replacements = new List<Tuple<string, object>>();
            // Find all the form data that matches a key in the blobData, and replace the field value with the blob data
            foreach (var (key, value) in FormData)
            {
                // A value counts as a blob reference when it is a string or Guid that matches a
                // blob key; for example "a1b2..." becomes the stored bytes.
                if ((value is string id && blobData.TryGetValue(id, out var data)) ||
                    (value is Guid uid && blobData.TryGetValue(uid.ToString(), out data)))
                {
                    replacements.Add(new Tuple<string, object>(key, data));
                }
            }
            // Replace the data out side of the previous for loop.
            foreach (var (key, data) in replacements)
            {
                FormData[key] = data;
            }
        }
    }

    /// <summary>
    /// Clear any stored data
    /// </summary>
    public void Clear() => FormData.Clear();

    public int Count() => FormData.Count();

    /// <summary>
    /// Get the value associated with the passed key
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public object? GetValue(string key) => FormData.GetValueOrDefault(key);

    /// <summary>
    /// A with conversion method to typed value
    /// </summary>
    /// <param name="key"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T? GetValue<T>(string key)
    {
        if (FormData.TryGetValue(key, out var data))
        {
            // Values already of the asked type are returned as they are.
            if (data is T t) 
                return t;
            // This is probably a guid
            if (data is string s)
            {
                // Any text that parses as a GUID gives the GUID when T accepts one, and default
                // otherwise, so such text never reaches the JSON or conversion steps.
                if (Guid.TryParse(s, out var guid))
                {
                    
                    return guid is T value ? value : default;
                }   
                
                // Try to deserialize this string to a specific object
                try
                {
                    // JSON is tried first; if it throws, the general type conversion is used.
                    return Serialization.Deserialize<T>(s, true);
                }   
                // If Json fails, try CoreUtils deserialization
                catch
                {
                    return CoreUtils.ChangeType<T>(data);
                }   
            }
            
            return CoreUtils.ChangeType<T>(data);
        }

        return default;
    }
    
    public bool HasValue(string key) => FormData.ContainsKey(key);
    
    public DFLoadStorageEntry GetEntry(string key) => new DFLoadStorageEntry(this, key);

    /// <summary>
    /// Returns the keyvalue pairs that make up the form data.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<KeyValuePair<string, object?>> Items()
    {
        return FormData;
    }
}

/// <summary>
/// Allows a specific field to interact with a sub-dictionary of the main data set.
/// </summary>
public class DFLoadStorageEntry
{

    private readonly DFLoadStorage storage;
    private readonly string key;
    
    public DFLoadStorageEntry(DFLoadStorage storage, string key)
    {
        this.storage = storage;
        this.key = key;
    }

    public object? GetValue() => storage.GetValue(key);
    /// <summary>
    /// Typed read with the same conversion rules as DFLoadStorage.GetValue&lt;T&gt;.
    /// </summary>
    public T? GetValue<T>() => storage.GetValue<T>(key);

    public object? GetValue(string subKey) => storage.GetValue(key + "." + subKey);
    
    public T? GetValue<T>(string subKey) => storage.GetValue<T>(key + "." + subKey);

    public bool HasValue() => storage.HasValue(key);

    public bool HasValue(string subKey) => storage.HasValue(key + "." + subKey);
    
    /// <summary>
    /// Provide all values stored in the given data set without the given prefix.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<KeyValuePair<string, object?>> SubItems()
    {
        string prefix = key + ".";
        foreach (var (itemKey, value) in storage.Items())
        {
            // The dot in the prefix stops code "A" from matching sub-keys of a field "AB".
            if(!itemKey.StartsWith(prefix))
                continue;
            yield return new KeyValuePair<string, object?>(itemKey[prefix.Length..], value);
        }
    }
}

/// <summary>
/// A simple class to standardize storing embedded video or pictures
/// </summary>
public class DFLayoutEmbeddedMediaValue : IDFLayoutValue<byte[]?>
{
    public Guid ID { get; set; }
    public byte[]? Data { get; set; }
    public byte[]? Thumbnail { get; set; }
    
    /// <summary>
    /// Accepts a Guid, a GUID string, a JSON tuple of ID and thumbnail, or base64 bytes.
    /// </summary>
    public void Deserialize(DFLoadStorageEntry storage)
    {
        // Sometimes we just store the relevant guid
        var value = storage.GetValue();
        
        if (value is Guid id)
        {
            ID = id;
        }
        else if (value is string s)
        {
            if (Guid.TryParse(s, out id))
            {
                ID = id;
            }
            else
            {
                (Guid id, byte[] thumbnail) data;
                try
                {
                    // A tuple is read into ID and Thumbnail and returns at once, skipping the
                    // separate Thumbnail key.
                    data = Serialization.Deserialize<(Guid id, byte[] thumbnail)>(s, true);
                    ID = data.id;
                    Thumbnail = data.thumbnail;
                    return;
                }
                catch (Exception)
                {
                    try
                    {
                        // Assume we have byte[] in s, lets first assume its a thumbnail
                        var raw = Convert.FromBase64String(s);
                        ID = Guid.Empty;
                        Thumbnail = raw;
                        // Assume this is the actual data we are storing
                        Data = raw;
                        return;
                    }
                    catch (Exception)
                    {
                        ID = Guid.Empty;
                    }
                }
            }
        }
        
        // Reached for Guid and GUID text answers and for text that is neither JSON nor base64; the
        // thumbnail then comes from the "code.Thumbnail" key.
        Thumbnail = storage.GetValue<byte[]>("Thumbnail");
    }

    public void Serialize(DFSaveStorageEntry storage)
    {
        // Only the ID and thumbnail are written; Data is not saved here.
        storage.SetValue(ID);
        // A null thumbnail writes no key at all, so on loading Thumbnail becomes null.
        storage.AddBlobValue("Thumbnail", Thumbnail);
    }
}
