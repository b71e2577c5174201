/*
 * Read-only shell for a job ITP row. It shows the row's code and description, the linked digital
 * form's ID, code and description, and the counts of open and closed forms.
 */
using System;
using System.ComponentModel;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobITPShell : Shell<JobITPModel, JobITP>
{
    public Guid JobID => Get<Guid>();
    public string Code => Get<string>();
    public string Description => Get<string>();
    public Guid FormID => Get<Guid>();
    public string FormCode => Get<string>();
    public string FormName => Get<string>();
    
    
    /// <summary>
    /// Both counts come straight from the OpenForms and ClosedForms columns and are not computed
    /// here.
    /// </summary>
    public int OpenForms => Get<int>();
    public int ClosedForms => Get<int>();
    
    protected override void ConfigureColumns( ShellColumns<JobITPModel, JobITP> columns )
    {
        columns
            .Map( () => JobID, x => x.Job.ID )
            .Map( () => Code, x => x.Code )
            .Map( () => Description, x => x.Description )
            .Map( () => FormID, x => x.DigitalForm.ID )
            .Map( () => FormCode, x => x.DigitalForm.Code )
            .Map( () => FormName, x => x.DigitalForm.Description )
            .Map( () => OpenForms, x => x.OpenForms )
            .Map( () => ClosedForms, x => x.ClosedForms )
            ;
    }

    public override string[] TextSearchValues()
    {
        // Text search covers only code and description, not the form fields.
        return [ Code, Description ];
    }
}
