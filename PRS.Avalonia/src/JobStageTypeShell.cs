/*
 * Read-only shell for a job stage type, exposing its code, its description and its colour text.
 */
using System.ComponentModel;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobStageTypeShell : Shell<JobStageTypeModel, JobStageType>
{
    public string Code => Get<string>();
    public string Description => Get<string>();
    /// <summary>
    /// Kept as the raw Color string; no parsing happens in this shell.
    /// </summary>
    public string Colour => Get<string>();
    
    protected override void ConfigureColumns( ShellColumns<JobStageTypeModel, JobStageType> columns )
    {
        columns
            .Map( () => Code, x => x.Code )
            .Map( () => Description, x => x.Description )
            .Map( () => Colour, x => x.Color )
            ;
    }
}
