using System;

namespace ObmeLor.Core;

public abstract class EntityLink<T> : BaseObject, IEntityLink<T> where T: Entity, new()
{
    
    private BaseObject? _linkedParent = null;
    private string? _linkedPath = null;
    private Guid fdeleted;
    
    public void SetLinkedParent(BaseObject? parent) => _linkedParent = parent;
    public void SetLinkedPath(string? path) => _linkedPath = path;
    public BaseObject? GetLinkedParent() => _linkedParent;
    public string? GetLinkedPath() => _linkedPath;
    protected override IOriginalValues CreateOriginalValues() => new SubObjectOriginalValues(this);
    protected override ILoadedColumns CreateLoadedColumns() => new SubObjectLoadedColumns(this);
    
    [NullEditor]
    public abstract Guid ID { get; set; }
    
    [NullEditor]
    [DoNotSerialize]
    [Obsolete]
    public Guid Deleted
    {
        get => fdeleted;
        set
        {
            if (fdeleted.Equals(value))
            {
                return;
            }

            var before = Deleted;

            fdeleted = value;

            var after = Deleted;

            OnPropertyChanged(nameof(Deleted), before, after);
        }
    }
    
    /// <summary>
    /// Copies progressively up the sub object hierarchy until either the specified type is reached,
    /// or the top of the object hierarchy is reached. 
    /// </summary>
    /// <param name="other"></param>
    public void CopyFrom(IEntityLink<T> other)
    {
        // The ID is copied before synchronising so the other fields are matched against the new
        // link target.
        ID = other.ID;
        SubObjectExtensions.Synchronise(this, other);
    }
    
    public void CopyFrom(T other)
    {
        ID = other.ID;
        SubObjectExtensions.Synchronise(this, other);
    }

    /// <summary>
    /// Clears a linked object by resetting all the fields in the linked object to their default values, except
    /// the ID field. (This is not a full equivalent to setting it to null, because that would prevent 'Add New',
    /// which needs a non-empty ID to overwrite.)
    /// </summary>
    /// <returns>Returns true if any of the linked object's fields were changed, or false if not</returns> 
    public bool Clear()
    {
        
        var result = false;
        // This result is discarded; the loop below enumerates the schema properties instead.
        CoreUtils.PropertyList(GetType(), x => !x.Name.Equals("ID"));
        foreach (var property in DatabaseSchema.Properties(GetType()))
        {
            if (property.Name == "ID")
            {
                continue;
            }

            if (property is not StandardProperty sp)
            {
                continue;
            }

            // Bookkeeping properties declared on BaseObject are left alone.
            if (sp.Property.DeclaringType.Equals(typeof(BaseObject)))
            {
                continue;
            }

            var parent = DatabaseSchema.Property(typeof(T), property.Name);
            // Only properties that also exist on T with the same type are reset, so fields not
            // mirrored from the linked entity keep their values.
            if (parent is null || parent.PropertyType != sp.PropertyType)
            {
                continue;
            }

            object oldvalue = property.Getter()(this);
            // The setter runs only when the value differs, so the return value means a change
            // really happened.
            object newvalue = property.PropertyType.GetDefault();
            if (!Equals(oldvalue, newvalue))
            {
                result = true;
                property.Setter()(this, newvalue);
            }
        }
        
        return result;
    }
    
    protected override void DoPropertyCascaded(string name, object before, object after)
    {
        var parent = LinkedProperties.GetParent(this);
        // The change is passed to the parent under a dotted path, so the owner sees
        // "LinkPath.Property".
        parent?.CascadePropertyChanged($"{LinkedProperties.GetPath(this)}.{name}", before, after);
        if (LinkedProperties.Find(this, name, out var property, out var linked))
        {
            property.Update(this, linked);
        }
    }
    
    /// <summary>
    /// For an EntityLink, valid just means that the EntityLink is not actually empty (i.e. ID is not Guid.Empty)
    /// </summary>
    /// <returns></returns>
    public bool IsValid() => !ID.Equals(Guid.Empty);
}
