/*
 * Refers to one DigitalForm by ID and carries a set of that form's values beside it: code,
 * description, what it applies to, the Secure, Final and Active flags, its group and a description
 * expression. Only the ID is chosen in the editor, through a code popup over DigitalForm. Every
 * other displayed value is marked not editable, and Group and DescriptionExpression have no editor
 * at all. Each setter returns on an equal value and otherwise raises OnPropertyChanged with the
 * old and new values; strings compare ordinally, so "abc" and "ABC" differ.
 */
using System;

namespace ObmeLor.Core;


public class DigitalFormLink : EntityLink<DigitalForm>
{

    /// <summary>
    /// Overrides the base link ID so it can carry the code popup editor; assigning the same Guid
    /// again raises nothing.
    /// </summary>
    [EditorSequence(1)]
    [CodePopupEditor(typeof(DigitalForm))]
    public override Guid ID
    {
        get => _ID; set
        {
            if (_ID == value)
                return;
            object? __oldValue = ID;
            _ID = value;
            object? __newValue = ID;
            OnPropertyChanged(nameof(ID), __oldValue, __newValue);
        }
    }
    private Guid _ID;

    /// <summary>
    /// Shares editor sequence 1 with ID, and its unique code editor is marked not editable, so this
    /// value is not entered directly.
    /// </summary>
    [UniqueCodeEditor(Editable = Editable.Hidden)]
    [EditorSequence(1)]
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

    [EditorSequence(3)]
    [TextBoxEditor(Editable = Editable.Hidden)]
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

    [EditorSequence(4)]
    [TextBoxEditor(Editable = Editable.Hidden)]
    public String AppliesTo
    {
        get => _AppliesTo; set
        {
            if (String.Equals(_AppliesTo, value, StringComparison.Ordinal))
                return;
            object? __oldValue = AppliesTo;
            _AppliesTo = value;
            object? __newValue = AppliesTo;
            OnPropertyChanged(nameof(AppliesTo), __oldValue, __newValue);
        }
    }
    private String _AppliesTo = "";

    /// <summary>
    /// Secure, Final and Active all start false and are displayed as read-only check boxes.
    /// </summary>
    [EditorSequence(5)]
    [CheckBoxEditor(Editable = Editable.Hidden)]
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

    [EditorSequence(6)]
    [CheckBoxEditor(Editable = Editable.Hidden)]
    public bool Final
    {
        get => _Final; set
        {
            if (_Final == value)
                return;
            object? __oldValue = Final;
            _Final = value;
            object? __newValue = Final;
            OnPropertyChanged(nameof(Final), __oldValue, __newValue);
        }
    }
    private bool _Final = false;

    [EditorSequence(7)]
    [CheckBoxEditor(Editable = Editable.Hidden)]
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
    /// The group link's backing field starts null and is passed by reference to InitializeField on
    /// each read.
    /// </summary>
    [NullEditor]
    public DigitalFormGroupLink Group
        => InitializeField(ref _group);

    private DigitalFormGroupLink? _group = null;

    /// <summary>
    /// Held as plain text with no editor; nothing in this class evaluates it.
    /// </summary>
    [NullEditor]
    public String DescriptionExpression
    {
        get => _DescriptionExpression; set
        {
            if (String.Equals(_DescriptionExpression, value, StringComparison.Ordinal))
                return;
            object? __oldValue = DescriptionExpression;
            _DescriptionExpression = value;
            object? __newValue = DescriptionExpression;
            OnPropertyChanged(nameof(DescriptionExpression), __oldValue, __newValue);
        }
    }
    private String _DescriptionExpression = "";

}
