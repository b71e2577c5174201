/*
 * Defines a yes/no form field whose stored text is configurable: values are written as TrueValue
 * or FalseValue and read back from those strings, from any string bool.TryParse accepts, or from
 * an actual bool. Type, TrueValue and FalseValue round-trip through the base property dictionary
 * with the defaults Checkbox, "True" and "False".
 */
namespace ObmeLor.Core;

[Caption("Boolean")]
public class DFLayoutBooleanField : DFLayoutField<DFLayoutBooleanFieldProperties>, IDFLayoutFormField
{
}

public class DFLayoutBooleanFieldProperties : DFLayoutFieldProperties<bool?, bool?>
{
    private bool? _default;
    [EditorSequence(-995)]
    [CheckBoxEditor]
    public override bool? Default
    {
        get => _default;
        set => Set(ref _default, value);
    }

    private DesignBooleanFieldType _type;

    [EnumLookupEditor(typeof(DesignBooleanFieldType))]
    [EditorSequence(1)]
    public DesignBooleanFieldType Type
    {
        get => _type;
        set => Set(ref _type, value);
    }

    private string _trueValue;
    [TextBoxEditor]
    [EditorSequence(2)]
    public string TrueValue
    {
        get => _trueValue;
        set => Set(ref _trueValue, value);
    }

    private string _falseValue;

    [TextBoxEditor]
    [EditorSequence(3)]
    public string FalseValue
    {
        get => _falseValue;
        set => Set(ref _falseValue, value);
    }

    protected override void LoadProperties()
    {
        base.LoadProperties();
        Type = GetProperty<DesignBooleanFieldType>("Type", DesignBooleanFieldType.Checkbox);
        TrueValue = GetProperty("TrueValue", "True");
        FalseValue = GetProperty("FalseValue", "False");
    }

    protected override void SaveProperties()
    {
        base.SaveProperties();
        SetProperty("Type", Type);
        SetProperty("TrueValue", TrueValue);
        SetProperty("FalseValue", FalseValue);
    }

    /// <summary>
    /// Null formats as an empty string rather than as FalseValue.
    /// </summary>
    public override string FormatValue(bool? value)
    {
        if(value.HasValue)
        {
            return value.Value ? TrueValue : FalseValue;
        }
        else
        {
            return "";
        }
    }

    public override bool? GetValue(bool? value)
    {
        // A null value falls back to Default, which may itself be null.
        return value ?? Default;
    }

    /// <summary>
    /// Example with TrueValue set to "Yes": "Yes" gives true; "true" also gives true, because the
    /// case-insensitive bool.TryParse runs first; "maybe" gives null. Values that are neither bool
    /// nor string give null.
    /// </summary>
    public override bool? DeserializeValue(DFLoadStorageEntry entry)
    {
        var value = entry.GetValue();
        switch (value)
        {
            case bool:
                return (bool)value;
            case string boolean:
            {
                if (bool.TryParse(boolean, out var boolVal))
                {
                    return boolVal;
                }

                switch (boolean)
                {
                    case { } when boolean == TrueValue:
                        return true;
                    case { } when boolean == FalseValue:
                        return false;
                    default:
                        return null;
                }
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Null is stored as null, so it reads back as null rather than as false.
    /// </summary>
    public override void SerializeValue(DFSaveStorageEntry entry, bool? value)
    {
        switch (value)
        {
            case true:
                entry.SetValue(TrueValue);
                break;
            case false:
                entry.SetValue(FalseValue);
                break;
            default:
                entry.SetValue(null);
                break;
        }
    }
}
