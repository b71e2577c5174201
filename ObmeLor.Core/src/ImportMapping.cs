/*
 * Holds one row of an import or export mapping: the target property, a source field or constant, a
 * lookup mode and a key flag. The editor attributes fix the column order and show Property as
 * read-only. Lookup and Key are hidden.
 */
namespace ObmeLor.Core;

public class ImportMapping : BaseObject
{
    private string Property_ = "";
    
    [EditorSequence(1),TextBoxEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
    public string Property
    {
        get => Property_;
        set => SetProperty(ref Property_, value);
    }

    private string Field_ = "";

    [EditorSequence(2), ComboLookupEditor(typeof(ImportFieldGenerator), Visible = Visible.Default)]
    public string Field
    {
        get => Field_; 
        set => SetProperty(ref Field_, value);

    }

    private string Constant_ = "";
    
    [EditorSequence(3), TextBoxEditor(Visible = Visible.Default)]
    public string Constant
    {
        get => Constant_;
        set => SetProperty(ref Constant_, value);

    }

    public ImportMapping() : base()
    {
    }

    private ImportLookupType Lookup_ = ImportLookupType.None;
    
    [EditorSequence(4), EnumLookupEditor(typeof(ImportLookupType), Visible = Visible.Hidden)]
    public ImportLookupType Lookup
    {
        get => Lookup_; 
        set => SetProperty(ref Lookup_, value);
    }

    private bool Key_;
    [EditorSequence(5), CheckBoxEditor(Visible = Visible.Hidden)]
    public bool Key
    {
        get => Key_; 
        set => SetProperty(ref Key_,value);
    }

    /// <summary>
    /// A mapping with neither a field nor a constant has no source value, so it cannot stay a key.
    /// For example, with Constant blank, clearing Field turns Key off. Setting Key raises a change
    /// named "Key", which matches neither branch, so the handler does not loop.
    /// </summary>
    protected override void DoPropertyChanged(string name, object? before, object? after)
    {
        base.DoPropertyChanged(name, before, after);
        if (name.Equals("Field"))
        {
            if (string.IsNullOrWhiteSpace(after as string) && string.IsNullOrWhiteSpace(Constant))
                if (Key)
                    Key = false;
        }
        else if (name.Equals("Constant"))
        {
            if (string.IsNullOrWhiteSpace(after as string) && string.IsNullOrWhiteSpace(Field))
                if (Key)
                    Key = false;
        }
    }
}
