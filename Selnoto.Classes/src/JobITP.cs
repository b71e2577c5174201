/*
 * Defines the ITP entity that belongs to a job, plus its document attachments, its digital form
 * instances and the lookups that choose their form types. Viewing needs Job view rights, and
 * editing or deleting needs Job edit rights. Open and closed form counts are computed by formulas
 * over JobITPForm rows whose Parent.ID equals the ITP's ID. The ITP chooses a DigitalForm as its
 * form type, and DigitalFormJobITPFormLookup then limits each form instance to its parent ITP's
 * chosen form type.
 */
namespace Selnoto.Classes;

using ObmeLor.Core;
using System.Linq.Expressions;
using System.Data;
 
[EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
[UserTracking(typeof(Job))]
public class JobITP: Entity, IRemotable, IPersistent, IOneToMany<Job>, IStringAutoIncrement<JobITP>, ILicense<ProjectManagementLicense>
{
    private JobLink _Job;
    /// <summary>
    /// A NullEditor is used because the parent job is set from the owning context through the
    /// IOneToMany relation.
    /// </summary>
    [NullEditor]
    [EditorSequence(0)]
    public JobLink Job
    {
        get => GetValue(ref _Job);
        set => SetValue(ref _Job, value);
    }

    private String _Code;
    /// <summary>
    /// Code is the auto-increment field named by AutoIncrementField below, yet it stays editable.
    /// </summary>
    [CodeEditor(Editable = Editable.Enabled)]
    [EditorSequence(1)]
    public String Code
    {
        get => GetValue(ref _Code);
        set => SetValue(ref _Code, value);
    }

    private String _Description;
    [TextBoxEditor]
    [EditorSequence(2)]
    public String Description
    {
        get => GetValue(ref _Description);
        set => SetValue(ref _Description, value);
    }

    private String _Comments;
    [MemoEditor]
    [EditorSequence(3)]
    public String Comments
    {
        get => GetValue(ref _Comments);
        set => SetValue(ref _Comments, value);
    }

    private EmployeeLink _Employee;
    [EditorSequence(4)]
    public EmployeeLink Employee
    {
        get => GetValue(ref _Employee);
        set
        {
            // The old value is captured before SetValue so both change events can report it.
            var before = Employee;
            SetValue(ref _Employee, value);
            OnPropertyChanged("EmployeeLink", before, EmployeeLink);
            OnPropertyChanged("Employee", before, Employee);
        }
    }
    
    /// <summary>
    /// Legacy alias whose getter forwards to Employee.
    /// </summary>
    [Obsolete("Replaced by Employee"), ObsoleteProperty("Employee")]
    public EmployeeLink EmployeeLink
    {
        get => Employee;
        set => OnPropertyChanged("EmployeeLink", EmployeeLink, value);
    }

    private DateTime _DueDate;
    [DateEditor]
    [EditorSequence(5)]
    public DateTime DueDate
    {
        get => GetValue(ref _DueDate);
        set => SetValue(ref _DueDate, value);
    }

    private DigitalFormLink _DigitalForm;
    [Caption("ITP Form Type")]
    [EditorSequence(6)]
    public DigitalFormLink DigitalForm
    {
        get => GetValue(ref _DigitalForm);
        set => SetValue(ref _DigitalForm, value);
    }
    
    private int _OpenForms;
    /// <summary>
    /// Counts JobITPForm rows with Parent.ID equal to this ITP's ID whose FormCompleted and
    /// FormCancelled both equal DateTime.MinValue.
    /// </summary>
    class OpenFormsFormula : ComplexFormulaGenerator<JobITP,int>
    {
        public override IComplexFormulaNode<JobITP, int> GetFormula()
        {
            return Count<JobITPForm, Guid>(
                    x => x.Property(x => x.ID), 
                    FilterBuilder.IsEqualTo(
                        FilterBuilder.IsEqualTo(Filter<JobITPForm>.Where(x => x.FormCompleted), DateTime.MinValue)
                            .And(x => x.FormCancelled),
                        DateTime.MinValue))
                .WithLink(x => x.Parent.ID, x => x.ID);
        }
    }
    [ComplexFormula(typeof(OpenFormsFormula))]
    [EditorSequence(7)]
    public int OpenForms {
        get => GetValue(ref _OpenForms);
        set => SetValue(ref _OpenForms, value);
    }
    
    private int _ClosedForms;
    /// <summary>
    /// Counts linked forms whose FormCompleted differs from DateTime.MinValue while FormCancelled
    /// equals it, so a cancelled form is counted in neither total.
    /// </summary>
    class ClosedFormsFormula : ComplexFormulaGenerator<JobITP,int>
    {
        public override IComplexFormulaNode<JobITP, int> GetFormula()
        {
            return Count<JobITPForm, Guid>(
                    x => x.Property(x => x.ID), 
                    FilterBuilder.IsEqualTo(
                        FilterBuilder.IsNotEqualTo(Filter<JobITPForm>.Where(x => x.FormCompleted), DateTime.MinValue)
                            .And(x => x.FormCancelled),
                        DateTime.MinValue))
                .WithLink(x => x.Parent.ID, x => x.ID);
        }
    }
    [ComplexFormula(typeof(ClosedFormsFormula))]
    [EditorSequence(7)]
    public int ClosedForms {
        get => GetValue(ref _ClosedForms);
        set => SetValue(ref _ClosedForms, value);
    }

    public Expression<Func<JobITP, string>> AutoIncrementField()
    {
        return x => x.Code;
    }

    public Filter<JobITP> AutoIncrementFilter()
    {
        // Returning null applies no filter to the rows used for numbering.
        return null;
    }

    public int AutoIncrementDefault()
    {
        return 1;
    }

    public string AutoIncrementPrefix()
    {
        return "";
    }

    public string AutoIncrementFormat()
    {
        // Formats the number to at least four digits with leading zeros: 12 becomes "0012", and
        // 12345 stays "12345".
        return "{0:D4}";
    }
    
    public override string ToString()
    {
        // With Code "0012" and Description "Slab pour", this gives "0012: Slab pour".
        return $"{Code}: {Description}";
    }
}

[EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
[UserTracking(typeof(Job))]
public class JobITPDocument : EntityDocument<JobITPLink>, IManyToMany<JobITP, Document>,
    ILicense<ProjectManagementLicense>
{
}


[EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
public class JobITPForm : FixedEntityForm<JobITP, JobITPLink, JobITPForm>, ILicense<ProjectManagementLicense>
{
    public override string AutoIncrementPrefix()
    {
        // Form instances use the prefix "IF" rather than the empty prefix of JobITP.
        return "IF";
    }
}

public class DigitalFormJobITPLookup : LookupDefinitionGenerator<DigitalForm, JobITP>
{
    public override Filter<DigitalForm> DefineFilter(JobITP[] items)
    {
        // Lists active digital forms whose AppliesTo equals "JobITP"; the selected items play no
        // part in it.
        return FilterBuilder.IsEqualTo(
            FilterBuilder.IsEqualTo(Filter<DigitalForm>.Where(x => x.Active), true)
                .And(x => x.AppliesTo),
            "JobITP");
    }

    public override Columns<JobITP> DefineFilterColumns()
    {
        return Columns.None<JobITP>();
    }
}

public class DigitalFormJobITPFormLookup : LookupDefinitionGenerator<DigitalForm, JobITPForm>
{
    public override Filter<DigitalForm> DefineFilter(JobITPForm[] items)
    {
        // Unless exactly one form is selected, the filter matches only an ID of
        // CoreUtils.FullGuid.
        if (items == null || items.Length != 1)
            return FilterBuilder.IsEqualTo(Filter<DigitalForm>.Where(x => x.ID), CoreUtils.FullGuid);

        // Selects digital forms whose ID appears among the DigitalForm.ID values of JobITP rows
        // with ID equal to the form's parent ID, which is that ITP's chosen form type.
        return FilterBuilder.InQuery<DigitalForm, Guid, JobITP>(
            Filter<DigitalForm>.Where(x => x.ID),
            FilterBuilder.IsEqualTo(
                Filter<JobITP>.Where(x => x.ID),
                items[0].Parent.ID
            ),
            x => x.DigitalForm.ID
        );
    }

    public override Columns<JobITPForm> DefineFilterColumns()
    {
        // Parent.ID must be loaded on the items because DefineFilter reads items[0].Parent.ID.
        return Columns.None<JobITPForm>().Add(x => x.Parent.ID);
    }
}

public class JobITPFormLookups : DigitalFormInstanceLookups<JobITP, JobITPLink, JobITPForm>
{
}
