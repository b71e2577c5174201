/*
 * Manages the subscribers of one Kanban in an editable grid, loading only rows linked to that
 * Kanban. Rows flagged as Manager or Assignee are shaded and protected: editing or deleting them
 * is refused with a message. New rows are created as Observers of the grid's Kanban. A "Select
 * Team" button adds the members of chosen teams as Observers, optionally clearing existing
 * non-manager, non-assignee subscribers first, then saves the whole list in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using Selnoto.Classes;
using System.Threading;
using System.Windows.Controls;

using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class KanbanSubscriberGrid : DynamicDataGrid<KanbanSubscriber>
    {
        public KanbanSubscriberGrid(Kanban kanban) : base()
        {
            // Every load filter, and every row made by CreateItem, is tied to this Kanban, so it
            // must be set before the grid loads or adds rows.
            Kanban = kanban;
        }

        public Kanban Kanban { get; set; }

        protected override void Init()
        {
            base.Init();

            // These flags and the employee ID are hidden from view, but the shading, edit and
            // delete checks below still read Manager and Assignee from each row.
            HiddenColumns.Add(x => x.Manager);
            HiddenColumns.Add(x => x.Assignee);
            HiddenColumns.Add(x => x.Observer);
            HiddenColumns.Add(x => x.Employee.ID);

            // The button's handler returns true only after it has saved changes, and false when
            // the dialog or the clear prompt is cancelled.
            AddEditButton("Select Team", Lucide.users, SelectTeamClick);
        }

        protected override IDynamicGridUIComponent<KanbanSubscriber> CreateUIComponent()
        {
            return new UIComponent() { Parent = this };
        }

        private class UIComponent : DynamicGridGridUIComponent<KanbanSubscriber>
        {
            protected override System.Windows.Media.Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                // A row for a Manager or an Assignee gets a Gainsboro brush built with 0.5;
                // returning null leaves every other cell at its default background.
                if (row.Get<KanbanSubscriber, bool>(x => x.Manager) || row.Get<KanbanSubscriber, bool>(x => x.Assignee))
                    return System.Windows.Media.Colors.Gainsboro.ToBrush(0.5);
                return null;
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;

            options.AddRows = true;
            options.DeleteRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }

        public override KanbanSubscriber CreateItem()
        {
            KanbanSubscriber subscriber = base.CreateItem();
            // Links the new subscriber to the grid's Kanban, so rows added through the grid are
            // shown by the Reload filter below.
            subscriber.Kanban.CopyFrom(Kanban);
            subscriber.Observer = true;
            return subscriber;
        }

        protected override void DoEdit()
        {
            // The whole edit is refused if even one selected row is a Manager or Assignee, not
            // just the first row.
            if (SelectedRows.Any(r => r.Get<KanbanSubscriber, bool>(c => c.Manager) || r.Get<KanbanSubscriber, bool>(c => c.Assignee)))
            {
                MessageWindow.ShowMessage("You cannot edit an Assignee or Manager!", "Invalid operation");
                return;
            }

            base.DoEdit();
        }

        protected override bool CanDeleteItems(params CoreRow[] rows)
        {
            // The base check runs first, so the message appears only when the base would otherwise
            // have allowed the delete.
            bool deleteable = base.CanDeleteItems(rows);
            if( deleteable)
            {
                deleteable = ! rows.Any(r => r.Get<KanbanSubscriber, bool>(c => c.Manager) || r.Get<KanbanSubscriber, bool>(c => c.Assignee));
                if( ! deleteable)
                {
                    MessageWindow.ShowMessage("You cannot delete an Assignee or Manager!", "Invalid operation");
                }
            }
            return deleteable;
        }

        private bool SelectTeamClick(Button arg1, CoreRow[] arg2)
        {
            MultiSelectDialog<Team> dialog = new MultiSelectDialog<Team>( LookupFactory.DefineFilter<Team>(), Columns.None<Team>(), true);
            if (dialog.ShowDialog())
            {
                // Works from the rows already loaded in the grid, so it only sees subscribers of
                // this Kanban.
                List<KanbanSubscriber> subscribers = LoadItems(Data.Rows).ToList();

                // Only the count of these IDs is used: the clear prompt appears only if at least
                // one Observer exists, and otherwise the reply stays No and nothing is removed.
                var subs = subscribers.Where(x => x.Observer).Select(x => x.Employee.ID).ToArray();

                // If there are any Observer subscribers, ask whether to remove first
                MessageWindowResult removereply = MessageWindowResult.No;
                if (subs.Length > 0)
                {
                    removereply = MessageWindow.ShowYesNoCancel("Do you want to clear the existing subscriber list?", "Clear Subscribers", MessageWindow.QuestionImage);
                }
                if (removereply == MessageWindowResult.Cancel)
                {
                    return false;
                }
                else if (removereply == MessageWindowResult.Yes)
                {
                    // Yes deletes every subscriber that is neither Manager nor Assignee and drops
                    // them from the list, so the later save cannot bring them back; the remaining
                    // managers and assignees lose their Observer flag, and team members among them
                    // get it back below.
                    var removed = subscribers.Where(x => !x.Manager && !x.Assignee).ToArray();
                    Client.Delete(removed, "Selected team.");
                    subscribers.RemoveAll(x => removed.Contains(x));
                    foreach (var subscriber in subscribers)
                        subscriber.Observer = false;
                }

                // Loads the employee ID, code and name of every member of every selected team,
                // sorted by employee name.
                var members = Client.Query<EmployeeTeam>(Filter<EmployeeTeam>.Where(x => x.Team.ID).InList(dialog.IDs()), Columns.None<EmployeeTeam>().Add(x => x.Employee.ID, x => x.Employee.Code, x => x.Employee.Name), new SortOrder<EmployeeTeam>(x => x.Employee.Name));

                foreach (EmployeeTeam membership in members.ToObjects<EmployeeTeam>())
                {
                    // Matching by employee ID reuses an existing row, including one added earlier
                    // in this loop. For example, an employee in two selected teams gets one
                    // subscriber, not two.
                    KanbanSubscriber subscriber = subscribers.FirstOrDefault(x => x.Employee.ID == membership.Employee.ID);

                    if (subscriber == null)
                    {
                        subscriber = new KanbanSubscriber();
                        subscriber.Kanban.CopyFrom(Kanban);
                        subscribers.Add(subscriber);
                    }

                    subscriber.Employee.ID = membership.Employee.ID;
                    // Copies the queried employee fields onto the subscriber's employee link, so
                    // new rows carry the code and name as well as the ID.
                    subscriber.Employee.Synchronise(membership.Employee);
                    subscriber.Observer = true;
                }

                // Saves every row still in the list; rows deleted above were taken out of it.
                Client.Save(subscribers, "Selected team.");

                return true;
            }

            return false;
        }

        protected override void Reload(Filters<KanbanSubscriber> criteria, Columns<KanbanSubscriber> columns, ref SortOrder<KanbanSubscriber> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Restricts every load to subscribers whose Kanban ID equals this grid's Kanban,
            // before the base query runs.
            criteria.Add(FilterBuilder.IsEqualTo<KanbanSubscriber, Guid>(Filter<KanbanSubscriber>.Where(x => x.Kanban.ID), Kanban.ID));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
