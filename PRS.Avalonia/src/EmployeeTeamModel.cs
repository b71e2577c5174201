/*
 * Repository of employee-to-team rows that uses each employee's thumbnail as the image and lists
 * the teams present.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class EmployeeTeamModel : CoreRepository<EmployeeTeamModel, EmployeeTeamShell, EmployeeTeam>
{
    public EmployeeTeamModel(IModelHost host, Func<Filter<EmployeeTeam>?> filter)
        : base(host, filter, null)
    {
    }

    protected override Expression<Func<EmployeeTeam, Guid>>? ImageColumn => x => x.Employee.Thumbnail.ID;

    /// <summary>
    /// Teams are deduplicated by ID only, keeping the first name seen, then sorted by name; rows
    /// (A, Red), (B, Blue), (A, Red) give Blue then Red.
    /// </summary>
    public EmployeeTeamSummary[] AvailableTeams => Items
        .Select(x => new EmployeeTeamSummary(x.TeamID, x.TeamName))
        .Distinct(new EmployeeTeamSummaryEqualityComparer())
        .OrderBy(x => x.Name)
        .ToArray();

}
