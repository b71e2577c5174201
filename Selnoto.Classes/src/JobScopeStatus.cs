/*
 * Defines a job scope status record with a hidden description and a set of visible flags. The
 * flags mark whether the status counts as approved or rejected, and whether it is the default for
 * contract, variation or adjustment scopes. Access follows Job's view and edit rights, and changes
 * are tracked against Job.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[UserTracking(typeof(Job))]
[EntitySecurity(typeof(CanView<Job>), typeof(CanEdit<Job>), typeof(CanEdit<Job>))]
public class JobScopeStatus : Entity, IRemotable, IPersistent, IJobScopeStatus, ILicense<ProjectManagementLicense>
{
    private string _Description;
    [TextBoxEditor(Visible = Visible.Hidden)]
    [EditorSequence(1)]
    public string Description { get => GetValue(ref _Description); set => SetValue(ref _Description, value); }

    private bool _Approved;
    [EditorSequence(2)]
    [CheckBoxEditor(Visible = Visible.Default)]
    public bool Approved { get => GetValue(ref _Approved); set => SetValue(ref _Approved, value); }

    private bool _ContractDefault;
    [EditorSequence(3)]
    [CheckBoxEditor(Visible = Visible.Default)]
    public bool ContractDefault
    {
        get => GetValue(ref _ContractDefault);
        set => SetValue(ref _ContractDefault, value);
    }

    private bool _VariationDefault;
    [EditorSequence(4)]
    [CheckBoxEditor(Visible = Visible.Default)]
    public bool VariationDefault
    {
        get => GetValue(ref _VariationDefault);
        set => SetValue(ref _VariationDefault, value);
    }

    private bool _AdjustmentDefault;
    [EditorSequence(5)]
    [CheckBoxEditor(Visible = Visible.Default)]
    public bool AdjustmentDefault
    {
        get => GetValue(ref _AdjustmentDefault);
        set => SetValue(ref _AdjustmentDefault, value);
    }

    /// <summary>
    /// Each flag is stored independently. Nothing in this class stops Approved and Rejected from
    /// being set together, or stops several records from claiming the same default.
    /// </summary>
    private bool _Rejected;
    [EditorSequence(6)]
    [CheckBoxEditor(Visible = Visible.Default)]
    public bool Rejected { get => GetValue(ref _Rejected); set => SetValue(ref _Rejected, value); }
}
