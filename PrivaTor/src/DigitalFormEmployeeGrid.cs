/*
 * Many-to-many grid of employees against EmployeeDigitalForm that clears every option the base
 * configuration set, then enables only row filtering and column selection, so it allows no adding
 * or deleting.
 */
using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;


namespace PrivaTor;

public class DigitalFormEmployeeGrid: DynamicManyToManyGrid<Employee, EmployeeDigitalForm>
{
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.FilterRows = true;
        options.SelectColumns = true;
    }
}
