/*
 * Base class for persisted objects that tracks edits per property. While observing is on,
 * OnPropertyChanged does three things: it records each property's first pre-edit value in
 * OriginalValueList, marks the name in LoadedColumns and raises PropertyEdited and PropertyChanged
 * through SetChanged. CancelChanges writes the recorded values back and CommitChanges discards
 * them, and both recurse into sub-objects. The get interceptor creates sub-objects lazily and
 * links them to this parent, and SetObserving propagates the observing flags down to them. JSON
 * serialisation callbacks switch interceptors and observing off around reading and writing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using AutoProperties;

namespace ObmeLor.Core;

/// <summary>
/// Marker attribute with no data; OriginalValueList carries it.
/// </summary>
public class DoNotSerialize : Attribute
{
    // ReSharper disable once InconsistentNaming
    public DoNotSerialize()
    {
    }
}

public interface IOriginalValues : IEnumerable<KeyValuePair<string, object?>>
{
    object? this[string key] { get; set; }
    bool ContainsKey(string key);
    void Clear();
    bool TryGetValue(string key, out object? value);
    bool TryAdd(string key, object? value);

    /// <summary>
    /// Returns null both when the key is absent and when it is stored with a null value.
    /// </summary>
    public object? GetValueOrDefault(string key)
    {
        if (TryGetValue(key, out var value))
        {
            return value;
        }
        return null;
    }
    
    void Remove(string key);
}

public class OriginalValues: IOriginalValues
{
    /// <summary>
    /// Settable so BaseObject.OriginalValues can swap in a whole dictionary; the indexer getter
    /// throws for a missing key, unlike TryGetValue.
    /// </summary>
    public ConcurrentDictionary<string, object?> Dictionary { get; set; } = new();

    public object? this[string key]
    {
        get => Dictionary[key];
        set => Dictionary[key] = value;
    }

    public void Clear()
    {
        Dictionary.Clear();
    }

    public bool ContainsKey(string key) => Dictionary.ContainsKey(key);
    
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
    {
        return Dictionary.GetEnumerator();
    }

    public bool TryGetValue(string key, out object? value)
    {
        return Dictionary.TryGetValue(key, out value);
    }

    public bool TryAdd(string key, object? value)
    {
        return Dictionary.TryAdd(key, value);
    }

    /// <summary>
    /// ConcurrentDictionary offers single-key removal through the explicit IDictionary interface;
    /// the cast reaches it and discards whether a key was removed.
    /// </summary>
    public void Remove(string key)
    {
        ((IDictionary<string, object?>)Dictionary).Remove(key);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
    
}

public class LoadedColumns: ILoadedColumns
{
    /// <summary>
    /// Property names as a set, so Add returns false for a name already present.
    /// </summary>
    private HashSet<string> Columns = new HashSet<string>();
    public bool Add(string key) => Columns.Add(key);
    public bool Contains(string key) => Columns.Contains(key);

    public IEnumerator<string> GetEnumerator()
    {
        return Columns.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return Columns.GetEnumerator();
    }
}

public abstract partial class BaseObject : INotifyPropertyChanged, IBaseObject, IJsonOnDeserializing, IJsonOnDeserialized, IJsonOnSerialized, IJsonOnSerializing
{
    /// <summary>
    /// Shared by every instance; IsObserving is true only when both this flag and the instance's
    /// own _observing are set.
    /// </summary>
    public static bool GlobalObserving = true;

    // Used for serialisation\deserialisation to temporarily disable the interceptors,
    // particularly while deserialising
    internal bool _disabledInterceptor = false;
    
    // Used in Serialisation to disable default values and interceptors
    private bool _deserialising = false;
    
    // Used to track if this object's properties are to be recorded as "original values" on change
    internal bool _observing = false;
    
    // Used to signal that while _observing is false, the object's properties should cascade changes
    internal bool _observingOnlyCascades = false;

    // Used to signal that recursive property-changed events are being applied to the object\s, such that it's not recorded
    // as an original value (as that's where it's come from)
    private bool bApplyingChanges = false;
    
    // Used to track if the object is in a Changed state.
    // Can be set back to false by CancelChanges or CommitChanges
    private bool bChanged = false;

    /// <summary>
    /// Created on first access of OriginalValueList through the virtual CreateOriginalValues.
    /// </summary>
    private IOriginalValues? _originalValues;

    // ID's of properties that are loaded,
    // or have been assigned values via the class property
    // (As opposed to properties that have not been populated, and are
    // defaulting to standard values)
    private ILoadedColumns? bkd;

    /// <summary>
    /// Per-type cache of default values for custom properties, built once under lock in
    /// UserProperties and reused by every instance of that type.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, object?>>
        DefaultProperties = new();

    private UserProperties? _userproperties;

    /// <summary>
    /// Init runs with observing off so the values it assigns, such as LoadedColumns and a new
    /// Sequence, are not recorded as edits. Observing is then switched on for this object and its
    /// sub-objects. Init is virtual, so overrides run before the derived constructor body.
    /// </summary>
    public BaseObject()
    {
        SetObserving(false);
        Init();
        SetObserving(true);
    }

    /// <summary>
    /// Lazily creates a sub-object in its backing field, links it to this parent under the calling
    /// property's name and copies the current observing flag; later calls return the existing
    /// object.
    /// </summary>
    protected T InitializeField<T>(ref T? field, [CallerMemberName] string name = "")
        where T: BaseObject, ISubObject, new()
    {
        if (field is null)
        {
            var newObject = new T();
            newObject.SetLinkedParent(this);
            newObject.SetLinkedPath(name);
            newObject.SetObserving(_observing);
            field = newObject;
        }

        return field;
    }

    [GetInterceptor]
    protected T? GetValue<T>(Type propertyType, ref T? field, [CallerMemberName] string name = "")
    {
        // Raw read path with no lazy creation. It applies while interceptors are disabled, which
        // happens during SetObserving, child walks and serialisation, and also during
        // deserialisation.
        if (_disabledInterceptor || _deserialising)
        {
            // prevent recursion when 'field' is a SubObject
            // or we're serialising the object
            return field;
        }

        // Creates a missing sub-object only for non-abstract types implementing ISubObject; the
        // instance is built from T, and other null fields are returned as null.
        if (field is null && propertyType.HasInterface<ISubObject>() && ! propertyType.IsAbstract)
        {
            var newObject = Activator.CreateInstance<T>();
            var subObject = (newObject as ISubObject)!;
            subObject.SetLinkedParent(this);
            subObject.SetLinkedPath(name);
            if (subObject is BaseObject bObject)
                bObject.SetObserving(_observing);
            field = newObject;
        }

        return field;
    }

    [SetInterceptor]
    protected void SetValue<T>(Type propertyType, ref T? field, string name, T? newValue)
    {
        // Outside deserialisation the value is stored directly, with no linking.
        if (_disabledInterceptor || ! _deserialising)
        {
            // prevent recursion when 'field' is a SubObject
            // or we're not serialising the object
            field = newValue;
            return;
        }

        // During deserialisation, a sub-object landing in an empty field is linked to this parent
        // and path and given this object's observing flag before being stored.
        if (field is null)
        {
            if (newValue is ISubObject subObject && ! propertyType.IsAbstract)
            {
                subObject.SetLinkedParent(this);
                subObject.SetLinkedPath(name);
                if (subObject is BaseObject bObject)
                    bObject.SetObserving(_observing);
                field = newValue;
                return;
            }
        }

        field = newValue;
    }

    public void OnSerializing()
    {
        // Interceptors stay off until OnSerialized, so serialisation reads fields without creating
        // sub-objects.
        _disabledInterceptor = true;
    }

    public void OnSerialized()
    {
        _disabledInterceptor = false;
    }

    public void OnDeserializing()
    {
        // Observing is turned off so values read in are not recorded as edits.
        _deserialising = true;
        if (_observing)
            SetObserving(false);
    }

    public void OnDeserialized()
    {
        _deserialising = false;
        // _observing is always true after deserialisation, whatever it was before.
        if (! _observing)
            SetObserving(true);
    }

    protected virtual void Init()
    {
        LoadedColumns = CreateLoadedColumns();
        CheckSequence();
    }

    /// <summary>
    /// Gives a sequence only to ISequenceable objects whose Sequence is zero or negative; a
    /// positive sequence, such as one from loaded data, is kept.
    /// </summary>
    private void CheckSequence()
    {
        // constructor is being called from a POCO (i.e. not deserialising an existing object
        // from the database)
        if (this is ISequenceable seqObject && seqObject.Sequence <= 0L)
            seqObject.Sequence = CoreUtils.GenerateSequence();
    }

    public bool IsObserving()
    {
        return _observing && GlobalObserving;
    }
    
    void IBaseObject.SetObserving(bool active) => SetObserving(active);

    /// <summary>
    /// A null onlyCascades keeps the current cascade setting. bApplyingChanges and
    /// _disabledInterceptor are set during the walk, and each sub-object receives the same flags
    /// recursively.
    /// </summary>
    public void SetObserving(bool active, bool? onlyCascades = null)
    {
        bApplyingChanges = true;
        _observing = active;
        _observingOnlyCascades = onlyCascades ?? _observingOnlyCascades;
        _disabledInterceptor = true;
        foreach (var child in DatabaseSchema.GetSubObjects(this))
        {
            child.SetObserving(active, onlyCascades);
        }
        _disabledInterceptor = false;
        bApplyingChanges = false;
    }

    /// <summary>
    /// Hook for direct edits; SetChanged calls it only when no change is already being applied.
    /// </summary>
    protected virtual void DoPropertyChanged(string name, object? before, object? after)
    {
        
    }

    /// <summary>
    /// Hook called for every change that reaches the cascade path, including cascaded ones and
    /// those raised while only cascades are observed.
    /// </summary>
    protected virtual void DoPropertyCascaded(string name, object? before, object? after)
    {
        
    }

    /// <summary>
    /// PropertyEdited fires only for direct edits; PropertyChanged fires for both edits and
    /// cascades.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyEdited;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    ///     Holds a dictionary of original values which have changed and
    ///     been triggered by the PropertyChanged event data.
    /// </summary>
    [DoNotPersist]
    [DoNotSerialize]
    public IOriginalValues OriginalValueList
    {
        get
        {
            if (_originalValues is null)
                _originalValues = CreateOriginalValues();
            return _originalValues;
        }
    }

    [DoNotPersist]
    public ConcurrentDictionary<string, object?>? OriginalValues
    {
        // Null when the list is a custom IOriginalValues rather than the default OriginalValues
        // class.
        get => (OriginalValueList as OriginalValues)?.Dictionary;
        set
        {
            if (Equals(OriginalValues, value))
                return;
            var before = OriginalValues;
            // A null value leaves the current dictionary in place, and replacement only happens
            // for the default OriginalValues implementation.
            if (value != null)
            {
                if (OriginalValueList is OriginalValues originalValues)
                {
                    originalValues.Dictionary = value;
                }
            }
            var after = OriginalValues;
            OnPropertyChanged(nameof(OriginalValues), before, after);
        }
    }

    [DoNotPersist]
    [DoNotSerialize]
    [JsonIgnore]
    public ILoadedColumns? LoadedColumns
    {
        get => bkd;
        set
        {
            if (Equals(bkd, value))
                return;
            var before = LoadedColumns;
            // Reading UserProperties may create it; the UserProperties change is raised before the
            // LoadedColumns change.
            var userPropertiesBefore = UserProperties;
            bkd = value;
            var userPropertiesAfter = UserProperties;
            OnPropertyChanged(nameof(UserProperties), userPropertiesBefore, userPropertiesAfter);
            var after = LoadedColumns;
            OnPropertyChanged(nameof(LoadedColumns), before, after);
        }
    }
    
    /// <summary>
    /// Always marks the object changed. The edit path runs only when no change is already being
    /// applied, and it sets bApplyingChanges around itself so changes made by its handlers take
    /// only the cascade path. Exceptions from either path are logged and swallowed.
    /// </summary>
    protected virtual void SetChanged(string name, object? before, object? after)
    {
        // Mark object as changed
        bChanged = true;
        if (!bApplyingChanges)
        {
            try
            {
                bApplyingChanges = true;
                DoPropertyChanged(name, before, after);
                PropertyEdited?.Invoke(this, new PropertyChangedEventArgs(name));
            }
            catch (Exception ex)
            {
                CoreUtils.LogException("", ex);
            }
            bApplyingChanges = false;
        }
        
        try
        {
            DoPropertyCascaded(name, before, after);
            PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
        }
        catch (Exception ex)
        {
            CoreUtils.LogException("", ex);
        }
    }

    /// <summary>
    /// Enters SetChanged directly, skipping the observing check, the LoadedColumns update and the
    /// recording of an original value.
    /// </summary>
    internal void CascadePropertyChanged(string name, object? before, object? after)
    {
        SetChanged(name, before, after);
    }

    /// <summary>
    /// Changed when any original value is recorded or any sub-object reports IsChanged;
    /// _disabledInterceptor is reset on both exits of the loop.
    /// </summary>
    private bool QueryChanged()
    {
        // Signal if there are any modified properties
        if (OriginalValueList.Any())
            return true;
        // Or if there are any changed property on subobjects
        _disabledInterceptor = true;
        foreach (var child in DatabaseSchema.GetSubObjects(this))
        {
            if (child.IsChanged())
            {
                _disabledInterceptor = false;
                return true;
            }
        }
        _disabledInterceptor = false;
        return false;
    }

    public void OnPropertyChanged(string name, object? before, object? after)
    {
        // When not observing, nothing is recorded. A value that actually differs still goes to the
        // cascade hook and PropertyChanged if only cascades are being observed.
        if (! IsObserving())
        {
            if (_observingOnlyCascades && before.HasChanged(after))
            {
                try
                {
                    DoPropertyCascaded(name, before, after);
                    PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
                }
                catch (Exception ex)
                {
                    CoreUtils.LogException("", ex);
                }
            }
            return;
        }
        // Bookkeeping properties are excluded so they never land in OriginalValueList.
        if (name.Equals("IsChanged") || name.Equals("Observing") || name.Equals("OriginalValues")) return;
        // The name is marked loaded even when the value is unchanged; this relies on Init having
        // set LoadedColumns.
        LoadedColumns!.Add(name);
        
        if (before.HasChanged(after))
        {
            // Only the first pre-edit value is kept: setting A to B and then to C leaves A
            // recorded, so cancelling restores A.
            if (!OriginalValueList.ContainsKey(name))
                OriginalValueList[name] = before;
            SetChanged(name, before, after);
        }
    }

    /// <summary>
    /// The body of a plain property setter: stores a different value and raises the change;
    /// returns whether the value changed.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Uses the default equality comparer for T; an equal value returns false and raises
        // nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        var before = field;
        field = value;
        OnPropertyChanged(name, before, value);
        return true;
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = "") => SetProperty(ref field, value, name);

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "") => SetProperty(ref field, value, name);

    protected virtual IOriginalValues CreateOriginalValues()
    {
        return new OriginalValues();
    }
    
    protected virtual ILoadedColumns CreateLoadedColumns()
    {
        return new LoadedColumns();
    }

    /// <summary>
    /// When observing, the answer is computed from recorded values and sub-objects. Otherwise it
    /// falls back to the bChanged flag, which SetChanged sets and CancelChanges and CommitChanges
    /// clear.
    /// </summary>
    public bool IsChanged()
    {
        if (!IsObserving())
            return bChanged;
        return QueryChanged();
    }

    public void CancelChanges()
    {
        // Reset properties and subobjects to their original value
        bApplyingChanges = true;
        var wasobserving = _observing;
        var wasobservingonlycascades = _observingOnlyCascades;
        // Cascade-only mode lets restoring setters raise PropertyChanged without recording the
        // restored values as new edits.
        SetObserving(false,true);
        foreach (var (name, original) in OriginalValueList)
        {
            try
            {
                // Each recorded name is resolved through DatabaseSchema; unknown names and setter
                // failures are logged and the loop carries on with the next entry.
                var prop = DatabaseSchema.Property(GetType(), name);
                if (prop != null)
                {
                    prop.Setter()(this, original);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
                else
                {
                    Logger.Send(LogType.Error, "", $"'{name}' is not a property of {GetType().Name}");
                }
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
            }
        }

        OriginalValueList.Clear();
        bChanged = false;
        // recurse CancelChanges
        _disabledInterceptor = true;
        // Sub-objects roll back their own recorded values, then the saved observing flags are
        // restored for the whole tree.
        foreach (var child in DatabaseSchema.GetSubObjects(this))
        {
            child.CancelChanges();
        }
        _disabledInterceptor = false;
        SetObserving(wasobserving, wasobservingonlycascades);
        bApplyingChanges = false;
    }

    /// <summary>
    /// Keeps current values and forgets the recorded ones, here and in every sub-object.
    /// </summary>
    public void CommitChanges()
    {
        // Accept changes / zero OriginalValues
        bApplyingChanges = true;
        OriginalValueList.Clear();
        bChanged = false;
        // recurse CommitChanges
        _disabledInterceptor = true;
        foreach (var child in DatabaseSchema.GetSubObjects(this))
        {
            child.CommitChanges();
        }
        _disabledInterceptor = false;
        bApplyingChanges = false;
    }

    // Print out the property values that have been changed.
    public string ChangedValues()
    {
        // Builds one "[name = value]" entry per changed property: user properties always, standard
        // properties only when they have a Loggable attribute. With format "D3" and value 7 for
        // Qty, the entry is "[Qty = 007]". Entries are space-separated, and nothing changed gives
        // an empty string.
        List<string> log = new();
        var type = GetType();

        try
        {
            foreach (var (name, _) in OriginalValueList)
            {
                try
                {
                    if (UserProperties.ContainsKey(name))
                    {
                        object? value = UserProperties[name];
                        log.Add($"[{name} = {(value != null ? value.ToString() : "null")}]");
                    }
                    // Read in the value of the property
                    else if (DatabaseSchema.Property(type, name) is StandardProperty property)
                    {
                        var attrib = property.Loggable;
                        if (attrib != null)
                        {
                            var format = attrib.Format;
                            var value = property.Getter()(this);
                            if (string.IsNullOrEmpty(format))
                                log.Add($"[{name} = {value}]");
                            else
                                log.Add(string.Format("[{0} = {1:" + format + "}]", name, value));
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                }
            }
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
        }

        return string.Join(" ", log);
    }


    [DoNotPersist]
    public UserProperties UserProperties
    {
        get
        {
            // Built on first access: defaults for the type's custom properties are computed once
            // per type and cached, then loaded into this object's UserProperties.
            if (_userproperties == null)
            {
                _userproperties = new UserProperties();
                var type = GetType();
                Dictionary<string, object?>? kvp;
                lock (DefaultProperties)
                {
                    if (!DefaultProperties.TryGetValue(type, out kvp))
                    {
                        kvp = new Dictionary<string, object?>();
                        // Note: the shared cache is locked, so concurrent
                        // initialisation on different threads is serialised.
                        foreach (var prop in DatabaseSchema.Properties(type).Where(x => x is CustomProperty))
                        {
                            kvp[prop.Name] = DatabaseSchema.DefaultValue(prop.PropertyType);
                        }
                        DefaultProperties[type] = kvp;
                    }
                }
                
                _userproperties.LoadFromDictionary(kvp);
                // Changes to user properties are forwarded to OnPropertyChanged only while
                // observing, so they are recorded like ordinary properties.
                _userproperties.OnPropertyChanged += (o, n, b, a) =>
                {
                    if (IsObserving())
                        OnPropertyChanged(n, b, a);
                };
            }
            return _userproperties;
        }
    }
    
       
}
