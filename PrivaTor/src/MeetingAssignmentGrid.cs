/*
 * Lists the employees assigned to the meeting held in Model and lets the user add or delete them.
 * Reload limits rows to that meeting. It loads nothing while no meeting is set or its ID is empty.
 * Adding opens a multi-select employee lookup that leaves out employees already listed. It then
 * saves one assignment per chosen employee, copying the meeting's date, start and finish,
 * activity, title and description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class MeetingAssignmentGrid : DynamicDataGrid<Assignment>
    {
        public MeetingModel? Model { get; set; }
        public MeetingAssignmentGrid() : base()
        {

        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // The options are cleared first, so only the three set below apply.
            options.Clear();

            options.AddRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
        }
        protected override DynamicGridColumns LoadColumns()
        {
            var columns = new DynamicGridColumns<Assignment>();
            // The employee name is the only column.
            columns.Add(x => x.Employee.Name);

            return columns;
        }
        protected override void Reload(Filters<Assignment> criteria, Columns<Assignment> columns, ref SortOrder<Assignment> sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            Filter<Assignment> f = Model is null || Model.ID == Guid.Empty 
                ? new Filter<Assignment>().None() 
                : Filter<Assignment>.Where(x => x.Meeting.Link.ID).IsEqualTo(Model.ID);

            criteria.Add(f);

            base.Reload(criteria, columns, ref sort, token, action);
        }
        protected override bool CanCreateItems()
        {
            // This check guards CreateItem, which dereferences Model.
            return Model is not null && base.CanCreateItems();
        }

        public override Assignment CreateItem()
        {
            var assignment = base.CreateItem();
            assignment.Meeting.Link.ID = Model!.ID;
            return assignment;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Employee IDs already in the grid's data, without duplicates, build the exclusion
            // filter. When there are none, only the lookup's own filter is used.
            var ids = Data.ExtractValues<Assignment, Guid>(x => x.Employee.ID, true).Distinct().ToArray();

            Filter<Employee>? idfilter = ids.Any() ? Filter<Employee>.Where(x => x.ID).NotInList(ids) : null;
            Filter<Employee> lookupfilter = LookupFactory.DefineFilter<Employee>();

            var md = new MultiSelectDialog<Employee>(idfilter is not null ? idfilter.And(lookupfilter) : lookupfilter, LookupFactory.DefineColumns<Employee>());
            if (md.ShowDialog(null, null, Syncfusion.Data.FilterType.Contains))
            {
                List<Assignment> items = new List<Assignment>();
                foreach (Employee employee in md.Items())
                {
                    Assignment item = new Assignment();
                    item.Employee.ID = employee.ID;
                    item.Employee.Synchronise(employee);
                    item.Meeting.Link.ID = Model!.ID;
                    item.Date = Model.Date;
                    item.Booked.Start = Model.Start;
                    item.Booked.Finish = Model.Finish;
                    item.Activity.ID = Model.ActivityID;
                    item.Title = Model.Title;
                    item.Description = Model.Description;
                    items.Add(item);
                }
                if (items.Any())
                {
                    // All new assignments are saved in one call with a fixed note. Nothing is
                    // saved when the dialog returns no employees.
                    new Client<Assignment>().Save(items, "Added by Meeting Editor");
                }
                // Runs whenever the dialog is confirmed, so the grid reloads and shows the saved
                // rows.
                Refresh(false, true);
            }
        }
    }
}
