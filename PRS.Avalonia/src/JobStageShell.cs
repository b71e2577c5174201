/*
 * Editable shell for a job stage. Name, job, type and dates are read and written through Get and
 * Set, and display text and colours are derived from them. Setters of the values that feed a
 * derived property raise change notifications for it, so bound views refresh JobDisplay,
 * TypeDisplay and the colour brushes.
 */
using System;
using System.ComponentModel;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobStageShell : Shell<JobStageModel, JobStage>
{
    public string Name
    {
        get => Get<string>();
        set => Set( value );
    }
    
    public Guid JobID
    {
        get => Get<Guid>();
        set => Set( value );
    }

    public string JobNumber
    {
        get => Get<string>();
        set
        {
            Set(value);
            // JobDisplay is computed, so it must be announced here or views keep the old text.
            DoPropertyChanged(nameof(JobDisplay));
        }
    }

    public string JobName
    {
        get => Get<string>();
        set
        {
            Set(value);
            DoPropertyChanged(nameof(JobDisplay));
        }
    }

    public Guid TypeID
    {
        get => Get<Guid>();
        set => Set( value );
    }

    public string TypeCode
    {
        get => Get<string>();
        set
        {
            Set(value);
            DoPropertyChanged(nameof(TypeDisplay));
        }
    }

    public string TypeDescription
    {
        get => Get<string>();
        set
        {
            Set( value );
            DoPropertyChanged( nameof( TypeDisplay ) );
        }
    }

    public string TypeColour
    {
        get => Get<string>();
        set
        {
            Set( value );
            // BackgroundColor, Background and Foreground all derive from TypeColour, so each one
            // is announced.
            DoPropertyChanged( nameof( BackgroundColor ) );
            DoPropertyChanged( nameof( Background ) );
            DoPropertyChanged( nameof( Foreground ) );
        }
    }
    
    public DateTime StartDate
    {
        get => Get<DateTime>();
        set => Set( value );
    }

    public DateTime EndDate
    {
        get => Get<DateTime>();
        set => Set( value );
    }

    /// <summary>
    /// With an empty JobID the placeholder shows even if number and name are set; otherwise, for
    /// example, "J100: Fitout".
    /// </summary>
    public string JobDisplay => JobID != Guid.Empty ? $"{JobNumber}: {JobName}" : "(No Job Selected)";
    public string TypeDisplay => TypeID != Guid.Empty ? $"{TypeCode}: {TypeDescription}" : "(No Type Selected)";
    
    public global::Avalonia.Media.Color BackgroundColor
    {
        get
        {
            // Blank or unparsable colour text falls back to silver instead of failing.
            if( string.IsNullOrWhiteSpace( TypeColour ) ||
                !global::Avalonia.Media.Color.TryParse( TypeColour, out var result ) )
            {
                return global::Avalonia.Media.Colors.Silver;
            }

            return result;
        }
    }
    /// <summary>
    /// A new brush is built on each read.
    /// </summary>
    public global::Avalonia.Media.IBrush Background => new global::Avalonia.Media.SolidColorBrush( BackgroundColor );
    /// <summary>
    /// Text colour is chosen from the background by GetForegroundColor, passed 130.
    /// </summary>
    public global::Avalonia.Media.IBrush Foreground => new global::Avalonia.Media.SolidColorBrush( BackgroundColor.GetForegroundColor( 130 ) );
    
    protected override void ConfigureColumns( ShellColumns<JobStageModel, JobStage> columns )
    {
        columns
            .Map( () => Name, x => x.Name )
            .Map( () => JobID, x => x.Job.ID )
            .Map( () => JobNumber, x => x.Job.JobNumber )
            .Map( () => JobName, x => x.Job.Name )
            .Map( () => TypeID, x => x.Type.ID )
            .Map( () => TypeColour, x => x.Type.Color )
            .Map( () => TypeCode, x => x.Type.Code )
            .Map( () => TypeDescription, x => x.Type.Description )
            .Map( () => StartDate, x => x.StartDate )
            .Map( () => EndDate, x => x.EndDate )
            ;
    }
}
