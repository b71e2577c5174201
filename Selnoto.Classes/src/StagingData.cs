/*
 * Holds staging details enclosed in a setout document: where the file came from and its CRC, where
 * it is saved, and which employee has it locked.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class StagingData : EnclosedEntity
{
    private string _originalPath, _savePath, _originalCRC;
    private EmployeeLink _lockedBy;

    /// <summary>
    /// Only the two paths are set to empty strings; OriginalCRC and LockedBy stay null until they
    /// are assigned.
    /// </summary>
    public StagingData() : base()
    {
        _savePath = "";
        _originalPath = "";
    }
    
    [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
    [EditorSequence(1)]
    public string OriginalPath
    {
        get => GetValue(ref _originalPath);
        set => SetValue(ref _originalPath, value);
    }
    
    [NullEditor]
    public string OriginalCRC
    {
        get => GetValue(ref _originalCRC);
        set => SetValue(ref _originalCRC, value);
    }

    [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
    [EditorSequence(2)]
    public string SavePath
    {
        get => GetValue(ref _savePath);
        set => SetValue(ref _savePath, value);
    }

    [NullEditor]
    public EmployeeLink LockedBy
    {
        get => GetValue(ref _lockedBy);
        set => SetValue(ref _lockedBy, value);
    }

}
