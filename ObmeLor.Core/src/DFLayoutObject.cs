/*
 * Keeps an object's settings in a name-to-value dictionary. SaveToString clears the dictionary,
 * lets the subclass fill it through SetProperty and serializes it. LoadFromString deserializes it
 * and lets the subclass read it back through GetProperty, with observing switched off for the
 * duration.
 */
namespace ObmeLor.Core;

public abstract class DFLayoutObject : BaseObject
{
    /// <summary>
    /// Placed into child implementation
    /// </summary>
    protected abstract void LoadProperties();
    /// <summary>
    /// Placed into child implementation
    /// </summary>
    protected abstract void SaveProperties();
    
    Dictionary<string, object> _properties = new();
    
    protected void SetProperty(string name, object? value)
    {
        // Null values are not stored, so the key stays absent and GetProperty later returns its
        // default.
        if (value == null) return;
        // Enums are stored by name, which GetProperty parses back with Enum.Parse.
        if (value.GetType().IsEnum)
        {
            _properties[name] = value.ToString()!;
        }
        else
        {
            _properties[name] = value;
        }
    }

    /// <summary>
    /// A missing key, or a conversion that throws (which is logged), yields defaultvalue; non-enum
    /// values go through CoreUtils.ChangeType.
    /// </summary>
    protected T GetProperty<T>(string key, T defaultvalue)
    {
        var value = defaultvalue;
        if (_properties.ContainsKey(key))
        {
            try
            {
                if (typeof(T).IsEnum)
                {
                    value = (T)Enum.Parse(typeof(T), _properties[key].ToString()!);
                }
                else
                {
                    value = (T)CoreUtils.ChangeType(_properties[key], typeof(T))!;
                }
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
            }
        }

        return value;
    }
    
    public void LoadFromString(string? properties)
    {
        SetObserving(false);
        
        if (!string.IsNullOrEmpty(properties))
        {
            _properties = Serialization.Deserialize<Dictionary<string, object>>(properties);
        }
        else
        {
            _properties = new Dictionary<string, object>();
        }
        
        LoadProperties();

        SetObserving(true);
    }
    
    public string SaveToString()
    {
        _properties.Clear();
        SaveProperties();
            
        return Serialization.Serialize(_properties);
    }
}
