/*
 * Stores one layout of a digital form: a description, a layout type that starts as Print, the
 * layout text in a hidden memo, and an Active flag, all tied to the owning form through Form.
 * Setters ignore equal values and otherwise raise OnPropertyChanged, comparing strings ordinally,
 * so a change of case alone still counts as a change. Access reuses the DigitalForm view and edit
 * permission types, and GetDuplicator hands out a new EntityDuplicator for this type on each call.
 */
using System;

namespace ObmeLor.Core;

[Caption("Layouts")]
[EntitySecurity(typeof(CanView<DigitalForm>), typeof(CanEdit<DigitalForm>), typeof(CanEdit<DigitalForm>))]
public class DigitalFormLayout : Entity, IRemotable, IPersistent, ILicense<DigitalFormsLicense>
{

    /// <summary>
    /// Kept only for older data; ObsoleteProperty points to Form, and the backing field starts null
    /// and is passed by reference to InitializeField.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced by Form")]
    [ObsoleteProperty("Form")]
    public QAFormLink QAForm
        => InitializeField(ref _qAForm);

    private QAFormLink? _qAForm = null;

    /// <summary>
    /// With DeleteAction.Cascade on this relationship, the layout is deleted along with the form it
    /// links to.
    /// </summary>
    [NullEditor]
    [EntityRelationship(DeleteAction.Cascade)]
    public DigitalFormLink Form
        => InitializeField(ref _form);

    private DigitalFormLink? _form = null;

    [EditorSequence(1)]
    [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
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

    [EditorSequence(2)]
    [EnumLookupEditor(typeof(DFLayoutType), Visible = Visible.Default, Editable = Editable.Enabled)]
    public DFLayoutType Type
    {
        get => _Type; set
        {
            if (_Type == value)
                return;
            object? __oldValue = Type;
            _Type = value;
            object? __newValue = Type;
            OnPropertyChanged(nameof(Type), __oldValue, __newValue);
        }
    }
    private DFLayoutType _Type = DFLayoutType.Print;

    /// <summary>
    /// Hidden from the generic editor, so the layout text is set by code that assigns this property
    /// rather than typed into a field.
    /// </summary>
    [EditorSequence(3)]
    [MemoEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
    public String Layout
    {
        get => _Layout; set
        {
            if (String.Equals(_Layout, value, StringComparison.Ordinal))
                return;
            object? __oldValue = Layout;
            _Layout = value;
            object? __newValue = Layout;
            OnPropertyChanged(nameof(Layout), __oldValue, __newValue);
        }
    }
    private String _Layout = "";

    [NullEditor]
    public bool Active
    {
        get => _Active; set
        {
            if (_Active == value)
                return;
            object? __oldValue = Active;
            _Active = value;
            object? __newValue = Active;
            OnPropertyChanged(nameof(Active), __oldValue, __newValue);
        }
    }

    private bool _Active = false;

    /// <summary>
    /// Obsolete and without an editor, yet it keeps the same ordinal change check as the other
    /// string properties.
    /// </summary>
    [Obsolete]
    [NullEditor]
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



    public IEntityDuplicator GetDuplicator() => new EntityDuplicator<DigitalFormLayout>();
}
