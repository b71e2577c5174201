/*
 * Read-only shell for a job employee row, exposing the job ID, the employee's code and name, and
 * the thumbnail.
 */
using System;

using ObmeLor.Core;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobEmployeeShell : Shell<JobEmployeeModel, JobEmployee>
{
    public Guid JobID => Get<Guid>();
    public string Code => Get<string>();
    public string Name => Get<string>();
    public Guid ThumbnailID => Get<Guid>();
    /// <summary>
    /// Not mapped to a column: each read asks the parent model for the image bytes by ThumbnailID.
    /// </summary>
    public byte[] Thumbnail => Parent.GetImageSource( ThumbnailID );
    
    protected override void ConfigureColumns( ShellColumns<JobEmployeeModel, JobEmployee> columns )
    {
        columns
            .Map(() => JobID, x => x.Job.ID)
            .Map(() => Code, x => x.Employee.Code)
            .Map(() => Name, x => x.Employee.Name)
            .Map(() => ThumbnailID, x => x.Employee.Thumbnail.ID);
    }
}
