/*
 * Describes a user-defined property of an entity class whose value lives in that entity's
 * UserProperties under Name, not as a real member. Setting Class, Name or Type resolves the
 * backing System.Type values. Once both a class and a non-empty name exist, CheckExpressions
 * builds getter and setter delegates over UserProperties. Most display settings call
 * RegenerateEditor, which rebuilds the editor from PropertyType and copies those settings onto it.
 * Each setter returns early when the value is unchanged and raises OnPropertyChanged with the old
 * and new values.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

[UserTracking(typeof(User))]
public class CustomProperty : Entity, IProperty, IPersistent, IRemotable, ISequenceable, ILicense<CoreLicense>
{
    private string _name = "";

    [ComboLookupEditor(typeof(PropertyClassLookups))]
    [EditorSequence(1)]
    public string Class
    {
        // Exposes the resolved class by its entity name, or an empty string when no class is
        // resolved.
        get => _class != null ? CoreUtils.EntityName(_class) : "";
        set
        {
            // The comparison is against the name derived from _class, so assigning the name of the
            // class already set does nothing.
            if (string.Equals(Class, value, StringComparison.Ordinal))
                return;
            OnPropertyChanged(nameof(Class), Class, value);
            // _class is replaced through the out parameter, after the change notification above
            // has already been raised.
            CoreUtils.TryGetEntity(value, out _class);
            // Rebuilds the getter and setter for the new class, but only if Name is already
            // non-empty.
            CheckExpressions();
        }
    }

    [EditorSequence(2)]
    public string Name
    {
        get => _name;
        set
        {
            if (string.Equals(_name, value, StringComparison.Ordinal))
                return;
            OnPropertyChanged(nameof(Name), _name, value);
            _name = value;
            // The getter and setter are keyed by Name, so they must be rebuilt whenever it
            // changes.
            CheckExpressions();
            RegenerateEditor();
        }
    }

    [ComboLookupEditor(typeof(PropertyTypeLookups), Visible = ObmeLor.Core.Visible.Default)]
    [EditorSequence(3)]
    public string Type
    {
        get => _type;
        set
        {
            if (string.Equals(_type, value, StringComparison.Ordinal))
                return;
            OnPropertyChanged(nameof(Type), _type, value);
            _type = value;
            // A type name that is unknown or makes the lookup throw falls back to object, so type
            // is never null and the interface checks below still run.
            try
            {
                type = CoreUtils.GetEntityOrNull(_type) ?? typeof(object);
            }
            catch
            {
                type = typeof(object);
            }

            CheckExpressions();
            // The link and enclosed flags come from the resolved type's interfaces, and IsParent
            // is true when either flag is.
            IsEntityLink = CoreUtils.Contains(type.GetInterfaces(), typeof(IEntityLink));
            IsEnclosedEntity = CoreUtils.Contains(type.GetInterfaces(), typeof(IEnclosedEntity));
            IsParent = IsEntityLink || IsEnclosedEntity;
            RegenerateEditor();
        }
    }

    [MemoEditor(Visible = ObmeLor.Core.Visible.Default)]
    [EditorSequence(4)]
    public string Comment
    {
        get => comment;
        set
        {
            if (string.Equals(comment, value, StringComparison.Ordinal))
                return;
            OnPropertyChanged(nameof(Comment), comment, value);
            comment = value;
        }
    }

    [TextBoxEditor(Visible = ObmeLor.Core.Visible.Optional)]
    [EditorSequence(5)]
    public string Caption
    {
        get => _caption;
        set
        {
            if (string.Equals(_caption, value, StringComparison.Ordinal))
                return;
            OnPropertyChanged(nameof(Caption), _caption, value);
            _caption = value;
            RegenerateEditor();
        }
    }

    [TextBoxEditor(Visible = ObmeLor.Core.Visible.Optional)]
    [EditorSequence(6)]
    public string Page
    {
        get => _page;
        set
        {
            if (string.Equals(_page, value, StringComparison.Ordinal))
                return;
            OnPropertyChanged(nameof(Page), _page, value);
            _page = value;
            RegenerateEditor();
        }
    }

    [CheckBoxEditor(Visible = ObmeLor.Core.Visible.Optional)]
    [EditorSequence(7)]
    public bool Required
    {
        get => required;
        set
        {
            // Unlike the text setters, this field is written before the notification. Required
            // does not call RegenerateEditor, so a change here is not copied onto the editor.
            if (required == value)
                return;
            var oldValue = required;
            required = value;
            OnPropertyChanged(nameof(Required), oldValue, value);
        }
    }

    [CheckBoxEditor(Visible = ObmeLor.Core.Visible.Default)]
    [EditorSequence(8)]
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value)
                return;
            var oldValue = _visible;
            _visible = value;
            OnPropertyChanged(nameof(Visible), oldValue, value);
            RegenerateEditor();
        }
    }

    [CheckBoxEditor(Visible = ObmeLor.Core.Visible.Optional)]
    [EditorSequence(9)]
    public bool Editable
    {
        get => _editable;
        set
        {
            if (_editable == value)
                return;
            var oldValue = _editable;
            _editable = value;
            OnPropertyChanged(nameof(Editable), oldValue, value);
            RegenerateEditor();
        }
    }

    [EnumLookupEditor(typeof(Summary))]
    [EditorSequence(10)]
    public Summary Summary
    {
        get => _summary;
        set
        {
            if (_summary == value)
                return;
            var oldValue = _summary;
            _summary = value;
            OnPropertyChanged(nameof(Summary), oldValue, value);
            RegenerateEditor();
        }
    }

    /// <summary>
    /// Starts out visible, editable and not required, with a placeholder editor until a type is
    /// set.
    /// </summary>
    protected override void Init()
    {
        base.Init();

        Visible = true;
        Editable = true;
        Required = false;

        HasEditor = true;
        // Replaces the editor that the Visible setter above has just regenerated, so a new
        // instance starts with a plain NullEditor.
        Editor = new NullEditor();
        // Written to the field directly, so no change notification or editor rebuild happens here.
        _summary = Summary.None;
    }

    [DoNotPersist]
    [DoNotSerialize]
    public Type ClassType
    {
        get => _class;
        set
        {
            if (_class == value)
                return;
            var oldClassType = _class;
            var oldClass = Class;
            _class = value;
            // Raises a change for both Class, as its derived name, and ClassType, so listeners on
            // either see it.
            OnPropertyChanged(nameof(Class), oldClass, Class);
            OnPropertyChanged(nameof(ClassType), oldClassType, value);
            CheckExpressions();
        }
    }

    [DoNotPersist]
    [DoNotSerialize]
    public Type PropertyType
    {
        get => type;
        set
        {
            if (type == value)
                return;
            // Setting the System.Type directly keeps the Type string in step through EntityName
            // without going through Type's setter.
            OnPropertyChanged(nameof(PropertyType), PropertyType, value);
            type = value;
            _type = CoreUtils.EntityName(value);
            // Cleared first; the RegenerateEditor call at the end assigns a fresh editor.
            Editor = null;
            IsEntityLink = CoreUtils.Contains(type.GetInterfaces(), typeof(IEntityLink));
            IsEnclosedEntity = CoreUtils.Contains(type.GetInterfaces(), typeof(IEnclosedEntity));
            IsParent = IsEntityLink || IsEnclosedEntity;
            RegenerateEditor();
        }
    }

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public BaseEditor? Editor
    {
        get => editor;
        set
        {
            if (Equals(editor, value))
                return;
            OnPropertyChanged(nameof(Editor), editor, value);
            editor = value;
        }
    }

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool HasEditor
    {
        get => hasEditor;
        set
        {
            if (hasEditor == value)
                return;
            var oldValue = hasEditor;
            hasEditor = value;
            OnPropertyChanged(nameof(HasEditor), oldValue, value);
        }
    }

    [NullEditor]
    public LoggablePropertyAttribute? Loggable
    {
        get => loggable;
        set
        {
            if (Equals(loggable, value))
                return;
            OnPropertyChanged(nameof(Loggable), loggable, value);
            loggable = value;
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only text, so the caller's ?? chain moves on to
    /// the next candidate.
    /// </summary>
    private static string? NonWhiteSpaceOrNull(string name)
    {
        return !string.IsNullOrWhiteSpace(name) ? name : null;
    }

    [NullEditor]
    public long Sequence
    {
        get => _sequence;
        set
        {
            if (_sequence == value)
                return;
            var oldValue = _sequence;
            _sequence = value;
            OnPropertyChanged(nameof(Sequence), oldValue, value);
            RegenerateEditor();
        }
    }

    public TAttribute? GetAttribute<TAttribute>() where TAttribute : Attribute
    {
        return default;
    }

    private void RegenerateEditor()
    {
        // Falls back to a NullEditor when EditorUtils has no editor for the type.
        Editor = EditorUtils.GetEditor(PropertyType) ?? new NullEditor();
        // Caption is preferred over Name. For example, Caption "  " with Name "Total" gives
        // "Total", and if both are blank the caption is "".
        Editor.Caption = NonWhiteSpaceOrNull(Caption) ?? NonWhiteSpaceOrNull(Name) ?? string.Empty;
        // Sequence is a long; in an unchecked context, values outside the int range wrap when
        // cast.
        Editor.EditorSequence = (int)Sequence;
        Editor.Page = Page;
        Editor.Editable = Editable ? ObmeLor.Core.Editable.Enabled : ObmeLor.Core.Editable.Disabled;
        // A visible property maps to Optional rather than Default, and an invisible one maps to
        // Hidden.
        Editor.Visible = Visible ? ObmeLor.Core.Visible.Optional : ObmeLor.Core.Visible.Hidden;
        Editor.Summary = Summary;
    }

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public IProperty? Parent
    {
        get => parent;
        set
        {
            if (Equals(parent, value))
                return;
            OnPropertyChanged(nameof(Parent), parent, value);
            parent = value;
        }
    }

    /// <summary>
    /// Builds an index expression into the class's UserProperties keyed by Name, and throws when no
    /// class is set.
    /// </summary>
    public Expression? Expression()
    {
        if (_class == null)
            throw new Exception("No class for CustomProperty");
        return CoreUtils.CreateIndexExpression(_class, nameof(Entity.UserProperties), Name);
    }

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsEntityLink
    {
        get => isEntityLink;
        set
        {
            if (isEntityLink == value)
                return;
            var oldValue = isEntityLink;
            isEntityLink = value;
            OnPropertyChanged(nameof(IsEntityLink), oldValue, value);
        }
    }

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsEnclosedEntity
    {
        get => isEnclosedEntity;
        set
        {
            if (isEnclosedEntity == value)
                return;
            var oldValue = isEnclosedEntity;
            isEnclosedEntity = value;
            OnPropertyChanged(nameof(IsEnclosedEntity), oldValue, value);
        }
    }

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsParent
    {
        get => isParent;
        set
        {
            if (isParent == value)
                return;
            var oldValue = isParent;
            isParent = value;
            OnPropertyChanged(nameof(IsParent), oldValue, value);
        }
    }

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsCalculated => false;

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsPersistable => true;

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsSerializable => true;

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsObsolete => false;

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool IsDBColumn => true;

    /// <summary>
    /// Stays null until CheckExpressions has succeeded for a class with a non-empty name.
    /// </summary>
    public Func<object, object>? Getter()
    {
        return _getter;
    }

    Func<object, object>? IProperty.NullSafeGetter()
    {
        return Getter();
    }

    public Action<object, object>? Setter() => _setter;

    [NullEditor]
    [DoNotPersist]
    [DoNotSerialize]
    public bool HasSetter => true;

    /// <summary>
    /// Shared by Class, ClassType, Expression and CheckExpressions. Being public, it can be written
    /// without raising notifications or rebuilding the getter and setter.
    /// </summary>
    public System.Type? _class;
    /// <summary>
    /// Starts as object so the interface checks and the editor lookup always have a type to work
    /// with.
    /// </summary>
    private System.Type type = typeof(object);
    private Func<object, object>? _getter;
    private Action<object, object>? _setter;
    private string? _type;
    private string? _caption;
    private long _sequence;
    private string? _page;
    private bool required;
    private bool _visible;
    private bool _editable;
    private Summary _summary;
    private string? comment;
    private bool hasEditor;
    private BaseEditor? editor;
    private LoggablePropertyAttribute? loggable;
    private IProperty? parent;
    private bool isEntityLink;
    private bool isEnclosedEntity;
    private bool isParent;

    /// <summary>
    /// Formats as "Class.Name". For example, with no resolved class and Name "Rating", it gives
    /// ".Rating".
    /// </summary>
    public override string ToString()
    {
        return $"{Class}.{Name}";
    }

    /// <summary>
    /// Without both a class and a non-empty name, the earlier delegates are kept. Errors are logged
    /// rather than thrown, so callers' setters never fail here. If the setter build throws after
    /// the getter succeeds, the new getter is paired with the old setter.
    /// </summary>
    private void CheckExpressions()
    {
        if (_class == null) return;
        if (string.IsNullOrEmpty(Name)) return;
        try
        {
            _getter = Expressions.Getter(_class, nameof(Entity.UserProperties), Name);
            _setter = Expressions.Setter(_class, nameof(Entity.UserProperties), Name);
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "",
                $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
        }
    }
    
    /// <summary>
    /// Returns Sequence widened to decimal.
    /// </summary>
    public decimal PropertySequence()
    {
        return Sequence;
    }
}
