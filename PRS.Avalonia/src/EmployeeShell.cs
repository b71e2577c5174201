/*
 * View of one employee row in which only Mobile and Email can be set, while code, name, user,
 * thumbnail and roster start are read-only. User and thumbnail are read as IDs through their
 * links.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class EmployeeShell : Shell<EmployeeModel, Employee>
{
    public string Code => Get<string>();
    public string Name => Get<string>();
    public string Mobile        
    {
        get => Get<string>();    
        set => Set(value);
    }

    public string Email        
    {
        get => Get<string>();    
        set => Set(value);
    }

    public Guid UserID => Get<Guid>();
    public Guid ThumbnailID => Get<Guid>();
    public DateTime RosterStart => Get<DateTime>();

    protected override void ConfigureColumns(ShellColumns<EmployeeModel, Employee> columns)
    {
        columns.Map("Code", x => x.Code)
            .Map("Name", x => x.Name)
            .Map("Mobile", x => x.Mobile)
            .Map("Email", x => x.Email)
            .Map("UserID", x => x.User.ID)
            .Map("ThumbnailID", x => x.Thumbnail.ID)
            .Map("RosterStart", x => x.RosterStart);
        
    }
}
