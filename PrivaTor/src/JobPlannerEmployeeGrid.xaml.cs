/*
 * Shows a list of JobPlannerEmployee items with one image action column on the right, whose icon
 * follows the Action dependency property: a plus icon for Assign, otherwise a cross. Clicking that
 * column raises OnAction with either the clicked row's employee or every item in the list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public partial class JobPlannerEmployeeGrid : DynamicItemsListGrid<JobPlannerEmployee>
{
    public event JobPlannerEmployeeGridAction? OnAction;

    public static readonly DependencyProperty ActionProperty = DependencyProperty.Register("Action", typeof(JobPlannerEmployeeAction), typeof(JobPlannerEmployeeGrid), new PropertyMetadata(JobPlannerEmployeeAction.Assign));
    public JobPlannerEmployeeAction Action { get => (JobPlannerEmployeeAction)GetValue(ActionProperty); set => SetValue(ActionProperty, value); }

    private ImageSource _assign = PRS.Shared.Lucide.circle_plus;
    private ImageSource _remove = PRS.Shared.Lucide.circle_x;

    public JobPlannerEmployeeGrid()
    {
        this.ActionColumns.Add(new DynamicImageColumn(EmployeeImage, EmployeeAction) { Position = DynamicActionColumnPosition.Right });
        HiddenColumns.Add(x => x.ID);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clearing after the base call drops any options the base configured, leaving the list
        // without them.
        options.Clear();
    }

    /// <summary>
    /// A null row passes every current item; otherwise the row is converted back into a single
    /// JobPlannerEmployee.
    /// </summary>
    private bool EmployeeAction(CoreRow? arg)
    {
        if (arg == null)
        {
            OnAction?.Invoke(this, Items.ToArray());
        }
        else
        {
            OnAction?.Invoke(this, new JobPlannerEmployee[] { arg.ToObject<JobPlannerEmployee>() });
        }
        return true;
    }

    /// <summary>
    /// The same icon is returned for every row, so changing Action switches the whole column at
    /// once.
    /// </summary>
    private ImageSource EmployeeImage(CoreRow? arg)
    {
        if (Action == JobPlannerEmployeeAction.Assign)
            return _assign;
        else return _remove;
    }
}
