/*
 * Describes one variable on a digital form and keeps two pieces of state in step: the field type
 * it is based on and a properties object built for that type from the Parameters text. Changing
 * VariableType or Parameters rebuilds that object through CreateProperties, which also copies in
 * Code and Hidden. Formatting, storage, display and column methods all hand off to that object.
 * SaveProperties goes the other way, copying an edited properties object back into the entity.
 * Codes are numbered per form, and VariableTypeLookupGenerator supplies the choices for the type
 * combo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ObmeLor.Core;

/// <summary>
/// Fills the combo with one entry per type from DFUtils.GetFieldTypes(true), keyed by the type's
/// full name so it matches what VariableType returns.
/// </summary>
public class VariableTypeLookupGenerator : LookupGenerator<DigitalFormVariable>
{
    public VariableTypeLookupGenerator(DigitalFormVariable[] items) : base(items)
    {
        var fieldTypes = DFUtils.GetFieldTypes(true);

        foreach (var fieldType in fieldTypes)
        {
            // When a type has no caption, its neatified type name is used instead, so an
            // uncaptioned type still gets display text.
            var caption = CoreUtils.GetCaption(fieldType, true);
            if (String.IsNullOrWhiteSpace(caption))
                caption = CoreUtils.Neatify(fieldType.Name);
            AddValue(fieldType.FullName, caption, Array.Empty<Object>());
        }
    }
}

[Caption("Variables")]
[EntitySecurity(typeof(CanView<DigitalForm>), typeof(CanEdit<DigitalForm>), typeof(CanEdit<DigitalForm>))]
public class DigitalFormVariable : Entity, IRemotable, IPersistent, IStringAutoIncrement<DigitalFormVariable>, IStringAutoIncrement, ISequenceable, ILicense<DigitalFormsLicense>
{
    [NullEditor]
    [Obsolete("Replaced with Form")]
    [ObsoleteProperty("Form")]
    public QAFormLink QAForm
        => InitializeField(ref _qAForm);

    private QAFormLink? _qAForm = null;

    [NullEditor]
    [EntityRelationship(DeleteAction.Cascade)]
    public DigitalFormLink Form
        => InitializeField(ref _form);

    private DigitalFormLink? _form = null;

    [EditorSequence(1)]
    [CodeEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
    public String Code
    {
        get => _Code; set
        {
            if (String.Equals(_Code, value, StringComparison.Ordinal))
                return;
            object? __oldValue = Code;
            _Code = value;
            object? __newValue = Code;
            OnPropertyChanged(nameof(Code), __oldValue, __newValue);
        }
    }
    private String _Code = "";

    [EditorSequence(2)]
    [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
    public String Description
    {
        get => _Description; set
        {
            if (String.Equals(_Description, value, StringComparison.Ordinal))
                return;
            object? __oldValue = Description;
            _Description = value;
            object? __newValue = Description;
            OnPropertyChanged(nameof(Description), __oldValue, __newValue);
        }
    }
    private String _Description = "";

    /// <summary>
    /// Obsolete string kept beside VariableType; nothing in this class reads it.
    /// </summary>
    [NullEditor]
    [Obsolete("Use VariableType Instead!")]
    public String Type
    {
        get => _Type; set
        {
            if (String.Equals(_Type, value, StringComparison.Ordinal))
                return;
            object? __oldValue = Type;
            _Type = value;
            object? __newValue = Type;
            OnPropertyChanged(nameof(Type), __oldValue, __newValue);
        }
    }
    private String _Type = "";

    [EditorSequence(3)]
    [ComboLookupEditor(typeof(VariableTypeLookupGenerator), Visible = Visible.Default, Editable = Editable.Disabled)]
    public String VariableType
    {
        // Stored as a Type, not a string; the getter gives its full name, or an empty string when
        // FullName is null.
        get => _variableType.FullName ?? "";
        set
        {
            // Compares against the current full name, so assigning the same name again neither
            // rebuilds the properties nor raises an event.
            if (String.Equals(VariableType, value, StringComparison.Ordinal))
                return;
            object? __oldValue = VariableType;
            // A name that DFUtils cannot resolve falls back to the string field type, and the
            // properties object is rebuilt at once so it matches the new type.
            _variableType = DFUtils.GetFieldType(value) ?? typeof(DFLayoutStringField);
            _properties = CreateProperties();
            object? __newValue = VariableType;
            OnPropertyChanged(nameof(VariableType), __oldValue, __newValue);
        }
    }

    [EditorSequence(4)]
    [TextBoxEditor]
    public String Group
    {
        get => _Group; set
        {
            if (String.Equals(_Group, value, StringComparison.Ordinal))
                return;
            object? __oldValue = Group;
            _Group = value;
            object? __newValue = Group;
            OnPropertyChanged(nameof(Group), __oldValue, __newValue);
        }
    }
    private String _Group = "";

    private String _parameters = "";

    [EditorSequence(5)]
    [MemoEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
    public String Parameters
    {
        get => _parameters; set
        {
            if (String.Equals(_parameters, value, StringComparison.Ordinal))
                return;
            object? __oldValue = Parameters;
            _parameters = value;
            object? __newValue = Parameters;
            OnPropertyChanged(nameof(Parameters), __oldValue, __newValue);
            // The rebuild comes after the event here, so handlers of this event still get the
            // previous properties object from GetProperties.
            _properties = CreateProperties();
        }
    }

    [CheckBoxEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
    [EditorSequence(6)]
    public bool Required
    {
        get => _Required; set
        {
            if (_Required == value)
                return;
            object? __oldValue = Required;
            _Required = value;
            object? __newValue = Required;
            OnPropertyChanged(nameof(Required), __oldValue, __newValue);
        }
    }
    private bool _Required = false;

    [CheckBoxEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
    [EditorSequence(7)]
    public bool Secure
    {
        get => _Secure; set
        {
            if (_Secure == value)
                return;
            object? __oldValue = Secure;
            _Secure = value;
            object? __newValue = Secure;
            OnPropertyChanged(nameof(Secure), __oldValue, __newValue);
        }
    }
    private bool _Secure = false;

    [CheckBoxEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
    [EditorSequence(8)]
    public bool Retain
    {
        get => _Retain; set
        {
            if (_Retain == value)
                return;
            object? __oldValue = Retain;
            _Retain = value;
            object? __newValue = Retain;
            OnPropertyChanged(nameof(Retain), __oldValue, __newValue);
        }
    }
    private bool _Retain = false;

    [CheckBoxEditor(Visible = Visible.Optional)]
    [EditorSequence(9)]
    public bool Hidden
    {
        get => _Hidden; set
        {
            if (_Hidden == value)
                return;
            object? __oldValue = Hidden;
            _Hidden = value;
            object? __newValue = Hidden;
            OnPropertyChanged(nameof(Hidden), __oldValue, __newValue);
        }
    }
    private bool _Hidden = false;

    /// <summary>
    /// Starts at 0 and has no editor, so any ordering by it depends on code that assigns it.
    /// </summary>
    [NullEditor]
    public long Sequence
    {
        get => _Sequence; set
        {
            if (_Sequence == value)
                return;
            object? __oldValue = Sequence;
            _Sequence = value;
            object? __newValue = Sequence;
            OnPropertyChanged(nameof(Sequence), __oldValue, __newValue);
        }
    }
    private long _Sequence = 0;

    /// <summary>
    /// These five members drive code numbering: the Code field, scoped by the filter to variables
    /// of the same form, with prefix V, a default start of 1, and a format that pads the number to
    /// three digits, so 7 becomes "007".
    /// </summary>
    public Expression<Func<DigitalFormVariable, String>> AutoIncrementField()
        => x => x.Code;

    public Filter<DigitalFormVariable> AutoIncrementFilter()
        => Filter<DigitalFormVariable>.Where(x => x.Form.ID).IsEqualTo(Form.ID);

    public String AutoIncrementPrefix()
        => "V";

    public string AutoIncrementFormat()
        => "{0:D3}";

    public int AutoIncrementDefault()
        => 1;

    public DFLayoutFieldProperties GetProperties()
    {
        return _properties;
    }

    public string FormatValue(Object? value)
    {
        return _properties.FormatValue(value);
    }

    public void Serialize(DFSaveStorageEntry storage, Object? value)
    {
        _properties.Serialize(storage, value);
    }

    public Object? Deserialize(DFLoadStorageEntry storage)
    {
        return _properties.Deserialize(storage);
    }

    /// <summary>
    /// ToArray turns the result into a fixed array, unlike the other pass-through methods, which
    /// return whatever the properties object gives.
    /// </summary>
    public IEnumerable<CoreColumn> GetDisplayColumns()
    {
        return _properties.GetDisplayColumns().ToArray();
    }

    public IEnumerable<KeyValuePair<String, Object?>> GetDisplayValues(Object? value)
    {
        return _properties.GetDisplayValues(value);
    }

    /// <summary>
    /// Yields lazily, so the columns reflect Code and the field type at enumeration time; the first
    /// column is named by Code and typed by DataType, and the properties object's extra columns
    /// follow it.
    /// </summary>
    public IEnumerable<CoreColumn> GetVariableColumns()
    {
        yield return new CoreColumn { ColumnName = Code, DataType = DataType(FieldType()) };
        foreach (var column in _properties.GetAdditionalColumns())
        {
            yield return column;
        }
    }

    /// <summary>
    /// Gives values in the same order as GetVariableColumns, with the first keyed by Code, so the
    /// two results pair up one to one.
    /// </summary>
    public IEnumerable<KeyValuePair<String, Object?>> GetVariableColumnValues(Object? value)
    {
        yield return new(Code, _properties.GetValue(value));
        foreach (var column in _properties.GetAdditionalValues(value))
        {
            yield return column;
        }
    }

    /// <summary>
    /// Walks two generic layers: from the field type to its properties type, then to the first type
    /// argument of that properties type's DFLayoutFieldProperties&lt;,&gt; base; if either step
    /// finds nothing, the data type is String.
    /// </summary>
    public static Type DataType(Type variableType)
    {
        var propertiesType = GetPropertiesType(variableType);
        var genericType = propertiesType?.GetSuperclassDefinition(typeof(DFLayoutFieldProperties<,>))?.GenericTypeArguments[0];
        return genericType ?? typeof(String);
    }

    public Type FieldType()
    {
        return _variableType;
    }

    /// <summary>
    /// Accepts only types that implement IDFLayoutFormField and substitutes the string field
    /// otherwise; unlike the VariableType setter, it raises the event even when the type is
    /// unchanged, and it does not rebuild the properties object.
    /// </summary>
    public void SetFieldType(Type type)
    {
        var oldType = VariableType;
        _variableType = type.HasInterface<IDFLayoutFormField>() ? type : typeof(DFLayoutStringField);
        OnPropertyChanged(nameof(VariableType), oldType, VariableType);
    }

    /// <summary>
    /// Returns the first type argument of fieldType's DFLayoutField&lt;&gt; base, or null when
    /// fieldType has no such base.
    /// </summary>
    public static Type? GetPropertiesType(Type fieldType)
    {
        var genericType = fieldType.GetSuperclassDefinition(typeof(DFLayoutField<>));
        if (genericType != null)
        {
            return genericType.GenericTypeArguments[0];
        }
        return null;
    }

    public DFLayoutFieldProperties CreateProperties()
    {
        // Falls back to string field properties both when the field type has no properties type
        // and when the created object is not a DFLayoutFieldProperties.
        DFLayoutFieldProperties properties = Activator.CreateInstance(GetPropertiesType(_variableType) ?? typeof(DFLayoutStringFieldProperties)) as DFLayoutFieldProperties ?? new DFLayoutStringFieldProperties();
        properties.LoadFromString(Parameters);
        // Code and Hidden are applied after LoadFromString, so the entity's own values win over
        // any in the Parameters text.
        properties.Code = Code;
        properties.Hidden = Hidden;
        return properties;
    }

    /// <summary>
    /// Fills the properties object that the given field already exposes through its Properties
    /// property, found by reflection, rather than creating one; it returns null for a field not
    /// derived from DFLayoutField&lt;&gt;, and, unlike CreateProperties, leaves Code as it is.
    /// </summary>
    public DFLayoutFieldProperties? LoadProperties(DFLayoutField field)
    {
        DFLayoutFieldProperties? properties = null;
        if (field.GetType().IsSubclassOfRawGeneric(typeof(DFLayoutField<>)))
        {
            properties = field.GetType().GetProperty("Properties")?.GetValue(field) as DFLayoutFieldProperties;
        }
        if (properties != null)
        {
            properties.LoadFromString(Parameters);
            properties.Hidden = Hidden;
        }
        return properties;
    }

    /// <summary>
    /// Sets the type without the fallback that SetFieldType applies, raises the event, and then
    /// copies the properties in.
    /// </summary>
    public void SaveProperties(Type variableType, DFLayoutFieldProperties properties)
    {
        var oldType = VariableType;
        _variableType = variableType;
        OnPropertyChanged(nameof(VariableType), oldType, VariableType);
        SaveProperties(properties);
    }

    public void SaveProperties(DFLayoutFieldProperties properties)
    {
        Code = properties.Code;
        Description = properties.Description;
        Required = properties.Required;
        Secure = properties.Secure;
        Retain = properties.Retain;
        Hidden = properties.Hidden;
        // Parameters is set last, so the rebuild its setter triggers sees the new Code and Hidden;
        // if the saved text equals the current Parameters, no rebuild happens.
        Parameters = properties.SaveToString();
    }

    /// <summary>
    /// Starts as string field properties with empty parameters, matching the initial string field
    /// type; LoadFromString is not applied to it.
    /// </summary>
    private DFLayoutFieldProperties _properties = new DFLayoutStringFieldProperties();

    private Type _variableType = typeof(DFLayoutStringField);
}
