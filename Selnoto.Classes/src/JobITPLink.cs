/*
 * Link to a JobITP: the ID is chosen through a JobITP lookup editor, Code and Description are
 * shown but not editable, and the owning Job link gets a NullEditor.
 */
namespace Selnoto.Classes;

using ObmeLor.Core;
 
public class JobITPLink : EntityLink<JobITP>
{
    private Guid _ID;
    [LookupEditor(typeof(JobITP))]
    public override Guid ID
    {
        get => GetValue(ref _ID);
        set => SetValue(ref _ID, value);
    }

    private String _Code;
    [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    public String Code
    {
        get => GetValue(ref _Code);
        set => SetValue(ref _Code, value);
    }

    private String _Description;
    [TextBoxEditor(Editable = Editable.Hidden)]
    public String Description
    {
        get => GetValue(ref _Description);
        set => SetValue(ref _Description, value);
    }

    private JobLink _Job;
    [NullEditor]
    public JobLink Job
    {
        get => GetValue(ref _Job);
        set => SetValue(ref _Job, value);
    }
}
