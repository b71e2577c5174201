using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Class used for storing user-defined objects.
/// </summary>
public class UserProperty
{
    /// <summary>
    /// The type of the stored object.  Note that this could be an object type.
    /// </summary>
    [DoNotSerialize]
    public Type? Type { get; set; }
    
    /// <summary>
    /// The value of the user-defined property.
    /// </summary>
    public object? Value { get; set; }
}

/// <summary>
/// This class is used to manage the extended properties, which can be stored inline as a JSON Serialized property
/// on a model object.
/// Access to the user-defined properties is done with an object syntax, by setting the value of a property that doesn't exist
/// a new property is created based on the type of the value.  When a value is fetched, the stored value is attempted to be
/// converted to the specified type.  If a property doesn't exist, string.Empty is returned.
/// Because values are stored without being attached to an object, there are no events to link to when the values change
/// Instead, the OnPropertyChanged event is provided; this event functions simialrly to BaseObject.OnPropertyChanged.
/// </summary>
[Serializable]
public class UserProperties
{
    /// <summary>
    /// A dictionary of user defined values.  This property should not be accessed without using the built-in access
    /// methods - doing so is likely to cause errors.
    /// </summary>
    public Dictionary<string, UserProperty> Dictionary { get; set; }
    
    /// <summary>
    /// Default constructor.
    /// </summary>
    public UserProperties()
    {
        // Starts empty, so reading a missing key yields an empty string and not an error.
        Dictionary = new Dictionary<string, UserProperty>();
    }
    
    /// <summary>
    /// Access an object by its name.  If the object doesn't yet exist, string.Empty is returned.
    /// Retrieval will convert the stored data to the specified type using the TypeDescriptor.
    /// </summary>
    /// <param name="key">Object identifier</param>
    public object? this[string key]
    {
        get => Get(key);
        set => Set(key, value);
    }
    
    /// <summary>
    /// Returns a Dictionary mapping the Property's name to its Value.  Note that the value is cast to the Property's
    /// Type.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, object?> AsDictionary
    {
        get
        {
            // Each value passes through Get, so it is converted to its recorded Type.
            Dictionary<string, object?> result = [];
            foreach (string key in Dictionary.Keys)
                result[key] = this[key];
            return result;
        }
        set
        {
            // Setting replaces all contents, and each entry raises OnPropertyChanged; Clear itself
            // raises nothing.
            Clear();
            foreach (string key in value.Keys)
                this[key] = value[key];
        }
    }
    
    /// <summary>
    /// Count of contained elements.
    /// </summary>
    [JsonIgnore]
    public int Count => Dictionary.Count;

    public override bool Equals(object? obj)
    {
        if (obj is not UserProperties up)
            return false;

        // Counts must match first, because the loop below checks only this instance's keys.
        if (Dictionary.Count != up.Count)
            return false;

        foreach (var pair in Dictionary)
        {
            // A conversion failure in Get counts as "not equal" instead of throwing out of Equals.
            try
            {
                var check = up[pair.Key];
                var value = this[pair.Key];
                if (check == null)
                {
                    if (value != null)
                        return false;
                }
                else if (!check.Equals(value))
                    return false;
            }
            catch
            {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// PropertyChanged event, analogous to the BaseObject.  Note, however, that the delegate hander returns both before
    /// and after values, since the after value cannot be retrieved.
    /// </summary>
    public event PropertyChangedEventHandler OnPropertyChanged;
    
    public delegate void PropertyChangedEventHandler( object sender, string name, object before, object after );
    
    private object? Get(string key)
    {
        // A missing key reads as an empty string typed as string.
        var property = new UserProperty{Value = "", Type = typeof(string)};
        if (Dictionary.ContainsKey(key)) 
            property = Dictionary[key];
        // Type is not serialized, so entries without it return their raw value.
        if (property.Type == null)
            return property.Value;
        if (property.Value == null)
        {
            if (property.Type == typeof(object))
                return null;
            // A null value with a concrete type yields that type's default instance, e.g. 0 for
            // int.
            return Activator.CreateInstance(property.Type);
        }
        if (property.Value.GetType() == property.Type)
            return property.Value;
        // Values whose runtime type differs, such as deserialized JSON values, are converted to
        // the recorded Type.
        return TypeDescriptor.GetConverter(property.Type).ConvertFrom(property.Value);
    }
    
    private void Set(string key, object? obj)
    {
        var before = Dictionary.GetValueOrDefault(key)?.Value;
        // A null value is recorded with type object, so it reads back as null and not as a default
        // instance.
        Dictionary[key] = new UserProperty { Type=obj?.GetType() ?? typeof(object), Value=obj };
        
        // The previous stored value, not its UserProperty wrapper, is passed as "before".
        OnPropertyChanged?.Invoke(this, key, before, obj);
    }
    
    /// <summary>
    /// Checks to see if a specific object identifier is present in the Properties dictionary.
    /// </summary>
    /// <param name="key">Object identifier</param>
    /// <returns>Whether the custom property exists</returns>
    public bool ContainsKey(string key)
    {
        return Dictionary.ContainsKey(key);
    }
    
    /// <summary>
    /// Clears all properties from the object.  Useful if you need to reset custom properties before overwriting the
    /// dictionary: e.g. on loading an object from the server... you don't want to have accidentally left-over
    /// properties, hence the need for this method.
    /// </summary>
    public void Clear()
    {
        Dictionary.Clear();
    }
    
    /// <summary>
    /// Returns an array of all user-defined property names present - allows for truly dynamic access to the properties
    /// if required.
    /// </summary>
    /// <returns>Array of property names</returns>
    public string[] GetKeys()
    {
        return Dictionary.Keys.ToArray(); 
    }
    
    /// <summary>
    /// Allows an iterable pair of objects and values to be loaded into the current Properties.
    /// </summary>
    /// <param name="pairs">Name -> Value pairs</param>
    internal void Load(IEnumerable<KeyValuePair<string, object?>> pairs)
    {
        foreach (var pair in pairs)
            Dictionary[pair.Key] = new UserProperty { Value = pair.Value, Type = pair.Value?.GetType() ?? typeof(object) };
    }
    
    internal void LoadFromDictionary(Dictionary<string, object?> defaultProperties)
    {
        foreach (var pair in defaultProperties) 
            Dictionary[pair.Key] = new UserProperty {Value = pair.Value, Type = pair.Value?.GetType() ?? typeof(object)};
    }
}

public class UserPropertiesJsonConverter : CustomJsonConverter<UserProperties>
{
    public override void Write(Utf8JsonWriter writer, UserProperties value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Only values are written, so types are recovered on read from the JSON itself.
        foreach(var (key, property) in value.Dictionary)
            if(property != null)
                WriteJson(writer, key, property.Value);
        writer.WriteEndObject();
    }

    public override UserProperties Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new UserProperties();
        ReadObject(ref reader, (ref Utf8JsonReader reader, string key) =>
        {
            // Going through the indexer records each value's runtime type as its Type.
            result[key] = ReadJson(ref reader);
        });
        return result;
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(UserProperties);
    }
}
