/*
 * Shared base for activity lookups. It queries the employee activities matched by CreateFilter,
 * sorted by activity code, and turns each row into a lookup value. Subclasses say which employee
 * to use through EmployeeID and may narrow the filter by overriding CreateFilter.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class BaseActivityLookupGenerator<T> : LookupGenerator<T>
    {
        public BaseActivityLookupGenerator(T[] items) : base(items)
        {
            // Column order here must match the extra values passed to AddValue in
            // DoGenerateLookups.
            AddColumn("Code", typeof(string));
            AddColumn("Description", typeof(string));
            AddColumn("Color", typeof(string));
            AddColumn("Charge.Chargeable", typeof(bool));
        }

        protected abstract Guid EmployeeID();

        protected virtual Filter<EmployeeActivity> CreateFilter()
        {
            return Filter<EmployeeActivity>.Where(x => x.Employee.ID).IsEqualTo(EmployeeID());
        }
        
        protected override void DoGenerateLookups()
        {
            // Clearing first keeps values from an earlier run from piling up with the new rows.
            Clear();
            var activities = new Client<EmployeeActivity>().Query(
                CreateFilter(),
                Columns.None<EmployeeActivity>()
                    .Add(x => x.Activity.ID)
                    .Add(x => x.Activity.Code)
                    .Add(x => x.Activity.Description)
                    .Add(x => x.Activity.Color)
                    .Add(x => x.Activity.Charge.Chargeable),
                new SortOrder<EmployeeActivity>(x => x.Activity.Code, SortDirection.Ascending));
            
            foreach (var activity in activities.Rows)
            {
                // Each row gives the activity ID as key and "Code: Description" as display text,
                // e.g. code ADM and description Admin show as "ADM: Admin", followed by the four
                // column values in column order.
                AddValue(
                    activity.Get<EmployeeActivity, Guid>(col => col.Activity.ID),
                    $"{activity.Get<EmployeeActivity, string>(col => col.Activity.Code)}: {activity.Get<EmployeeActivity, string>(col => col.Activity.Description)}",
                    activity.Get<EmployeeActivity, string>(col => col.Activity.Code),
                    activity.Get<EmployeeActivity, string>(col => col.Activity.Description),
                    activity.Get<EmployeeActivity, string>(col => col.Activity.Color),
                    activity.Get<EmployeeActivity, bool>(col => col.Activity.Charge.Chargeable)
                );
            }
        }
    }
}
