/*
 * References one Overtime record by ID, picked through a lookup over Overtime records, and carries
 * a hidden, read-only copy of its Code.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// A Client-side reference to a <see cref="Overtime"/> object
/// </summary>
public class OvertimeLink : EntityLink<Overtime>, IOvertime
{
    private Guid fID;
    /// <inheritdoc />
    [LookupEditor(typeof(Overtime))]
    public override Guid ID { get => GetValue(nameof(ID), ref fID);
        set => SetValue(nameof(ID), ref fID, value); }

    
    private string fCode;
    /// <inheritdoc />
    [UniqueCodeEditor(Visible = Visible.Hidden, Editable = Editable.ReadOnly)]
    public string Code { 
        get => GetValue(nameof(Code), ref fCode);
        set {
            // An equal string returns early, so SetValue runs only when the code actually changes.
            if (string.Equals(fCode, value))
                return;
            SetValue(nameof(Code), ref fCode, value);
        }
    }
}
