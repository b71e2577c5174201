/*
 * Converts roster data stored as serialized strings into separate rows. DoTemplates unpacks
 * EmployeeRoster.Roster into EmployeeRosterTemplateItem rows, and DoEmployeeRosters unpacks
 * Employee.Roster into EmployeeRosterItem rows. Each item is linked to the ID of the record it
 * came from, and the source string is cleared. The cleared records are saved before the new items,
 * and Update runs the template pass first.
 */
using System.Collections.Generic;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using Selnoto.Classes;

namespace PRS.Shared;

public class Update_7_30 : DatabaseUpdateScript
{
    public override VersionNumber Version => new(7, 30);

    public static bool DoTemplates()
    {
        var rosters = DbFactory.NewProvider(Logger.Main)
            .Query<EmployeeRoster>(null,
                Columns.None<EmployeeRoster>().Add(x => x.ID).Add(x => x.Roster),
                null, null,
                false, false).ToObjects<EmployeeRoster>();

        var updatedRosters = new List<EmployeeRoster>();
        var items = new List<EmployeeRosterTemplateItem>();
        
        foreach (var roster in rosters)
        {
            if (!roster.Roster.IsNullOrWhiteSpace())
            {
                // A string that deserializes to null is still cleared and saved, just with no
                // items.
                var rs = roster.Roster.Deserialize<List<EmployeeRosterTemplateItem>>() ?? new List<EmployeeRosterTemplateItem>();
                roster.Roster = "";

                foreach (var item in rs)
                {
                    // Sets the parent link from the containing roster's ID, overwriting whatever
                    // ID the serialized item held.
                    item.Roster.ID = roster.ID;
                    items.Add(item);
                }

                updatedRosters.Add(roster);
            }
        }

        // Only records that had a non-blank Roster are written back.
        DbFactory.NewProvider(Logger.Main).Save(updatedRosters);
        DbFactory.NewProvider(Logger.Main).Save(items);

        return true;
    }

    public static bool DoEmployeeRosters()
    {
        var employees = DbFactory.NewProvider(Logger.Main)
            .Query<Employee>(null,
                Columns.None<Employee>().Add(x => x.ID).Add(x => x.Roster),
                null, null,
                false, false).ToObjects<Employee>();

        var updatedEmployees = new List<Employee>();
        var items = new List<EmployeeRosterItem>();
        foreach (var employee in employees)
        {
            if (!employee.Roster.IsNullOrWhiteSpace())
            {
                var rs = employee.Roster.Deserialize<List<EmployeeRosterItem>>() ?? new List<EmployeeRosterItem>();
                employee.Roster = "";
                foreach (var item in rs)
                {
                    // Links each item the same way as in DoTemplates, using the employee's ID.
                    item.Employee.ID = employee.ID;
                    items.Add(item);
                }

                updatedEmployees.Add(employee);
            }
        }

        DbFactory.NewProvider(Logger.Main).Save(updatedEmployees);
        DbFactory.NewProvider(Logger.Main).Save(items);

        return true;
    }
    public override bool Update()
    {
        // Both passes return true, so the && always runs DoEmployeeRosters after DoTemplates.
        return DoTemplates() && DoEmployeeRosters();
    }
}
