/*
 * Wraps one team membership, flattening the team and its employee into ID, name and thumbnail
 * columns, and fetching the thumbnail bytes through the parent repository.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

/// <summary>
/// Row for one employee in one team.
/// </summary>
public class EmployeeTeamShell : Shell<EmployeeTeamModel, EmployeeTeam>
{
    public Guid TeamID => Get<Guid>();
    public string TeamName => Get<string>();
    public string Code => Get<string>();
    public string Name => Get<string>();
    public Guid ThumbnailID => Get<Guid>();
    /// <summary>
    /// The lookup key is the employee thumbnail ID, the same column the parent repository uses for
    /// its images, so the two must stay aligned.
    /// </summary>
    public byte[]? Thumbnail => Parent.GetImageSource(ThumbnailID);
    
    protected override void ConfigureColumns(ShellColumns<EmployeeTeamModel, EmployeeTeam> columns)
    {
        // The employee's ID is mapped under the key "ID" rather than to a property of this shell.
        columns.Map("TeamID", x => x.Team.ID)
            .Map("TeamName", x => x.Team.Name)
            .Map("ID", x => x.Employee.ID)
            .Map("Code", x => x.Employee.Code)
            .Map("Name", x => x.Employee.Name)
            .Map("ThumbnailID", x => x.Employee.Thumbnail.ID);
    }
}
