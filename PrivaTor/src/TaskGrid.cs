/*
 * Shows Kanban tasks as a list inside a task host, limited to the host's master job when there is
 * one. Host must be assigned before loading, Setup or Properties are used, because they read it
 * without a null check. Setup applies the host's saved filters and then refreshes. New tasks can
 * be created only when a master job with a non-empty ID exists, and each new task is linked to
 * that job.
 */
using Syncfusion.UI.Xaml.Kanban;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class TaskGrid : BaseKanbanGrid, ITaskControl
    {
        protected override void Reload(Filters<Kanban> criteria, Columns<Kanban> columns, ref SortOrder<Kanban> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (Host.Master != null)
            {
                // Without a master job no job filter is added, so every task matching the other
                // criteria loads.
                criteria.Add(FilterBuilder.IsEqualTo<Kanban, Guid>(Filter<Kanban>.Where(x => x.Job.ID), Host.Master.ID));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public KanbanViewType KanbanViewType => KanbanViewType.List;

        public ITaskHost Host { get; set; }

        public bool IsReady { get; set; }

        protected override TaskPanelProperties Properties => Host.Properties;

        public string SectionName => "Task List";

        public DataModel DataModel(Selection selection)
        {
            var ids = ExtractValues<Guid>(x => x.ID, selection);
            // An empty selection becomes a list holding Guid.Empty, so the InList filter always
            // gets at least one value.
            if (!ids.Any())
                ids = new Guid[] { Guid.Empty };
            return new AutoDataModel<Kanban>(Filter<Kanban>.Where(x => x.ID).InList(ids.ToArray()));
        }

        public void Refresh()
        {
            Refresh(false);
        }

        public void Refresh(bool resetselection)
        {
            // Both public overloads pass the same arguments to the base refresh; the
            // resetselection value is not used.
            Refresh(false, true);
        }

        public void Setup()
        {
            // Applies the host's stored filter settings before the first refresh, so that first
            // load already uses them.
            FilterComponent.SetSettings(Host.KanbanSettings.Filters, false);
            Refresh(true, false);
        }

        public IEnumerable<TaskModel> SelectedModels(TaskModel sender = null)
        {
            MessageBox.Show("TaskListControl.SelectedModels() is not Implemented!");
            return Array.Empty<TaskModel>();
        }

        protected override bool CanCreateItems()
        {
            // For example, no master job, or a master whose ID is Guid.Empty, disables creating
            // tasks even when the base grid allows it.
            return base.CanCreateItems() && (Host.Master?.ID ?? Guid.Empty) != Guid.Empty;
        }

        public override Kanban CreateItem()
        {
            Kanban task = base.CreateItem();
            task.Job.ID = Host.Master?.ID ?? Guid.Empty;
            // Falls back to a fresh Job when there is no master, so Synchronise always gets an
            // object.
            task.Job.Synchronise(Host.Master ?? new Job());
            return task;
        }
    }
}
