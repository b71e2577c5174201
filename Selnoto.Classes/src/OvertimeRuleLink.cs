/*
 * References one OvertimeRule by ID, picked through a lookup over OvertimeRule records, and
 * carries its Code and Description as read-only fields; unlike OvertimeLink, both setters call
 * SetValue even when the value is unchanged.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class OvertimeRuleLink : EntityLink<OvertimeRule>
{
    private Guid fID;
    [LookupEditor(typeof(OvertimeRule))]
    public override Guid ID { get => GetValue(nameof(ID), ref fID); set => SetValue(nameof(ID), ref fID, value); }
    
    
    private string fCode;
    /// <summary>
    /// Code stays hidden in the editor, while Description is shown but cannot be edited.
    /// </summary>
    [CodeEditor(Editable = Editable.ReadOnly, Visible = Visible.Hidden)]
    public string Code { 
        get => GetValue(nameof(Code), ref fCode); 
        set => SetValue(nameof(Code), ref fCode, value); 
    }
    
    private string fDescription;
    [TextBoxEditor(Editable = Editable.ReadOnly)]
    public string Description { 
        get => GetValue(nameof(Description),  ref fDescription); 
        set => SetValue(nameof(Description), ref fDescription, value); 
    }
}
