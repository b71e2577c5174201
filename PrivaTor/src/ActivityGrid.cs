/*
 * Grid of Activity records with an Employees button that opens a modal grid of the employees
 * linked to one selected activity.
 */
using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using PRS.Shared;

namespace PrivaTor;

public class ActivityGrid : DynamicDataGrid<Activity>
{
    public ActivityGrid()
    {
        AddButton("Employees", Lucide.user, ShowEmployees);
    }

    private bool ShowEmployees(Button button, CoreRow[] rows)
    {
        // Exactly one row must be selected; with zero or several rows a message is shown and
        // nothing opens.
        if (rows.Length == 0)
        {
            MessageBox.Show("Please select an activity.");
            return false;
        }

        if (rows.Length > 1)
        {
            MessageBox.Show("Please select only one activity");
            return false;
        }

        var item = rows[0].ToObject<Activity>();

        // The chosen activity is passed as the employee grid's Left item.
        var grid = new ActivityEmployeeGrid()
        {
            Left = item
        };

        var window = DynamicGridUtils.CreateGridWindow("Employees", grid);
        window.ShowDialog();

        return false;
    }
}
