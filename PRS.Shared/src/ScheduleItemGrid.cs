/*
 * Lists and edits the schedules attached to one document, identified by DocumentType and
 * DocumentID, which the host sets on the grid. Reload limits rows to that DocumentID and orders
 * them by due date, and CreateItem and SaveItem stamp the document class and ID onto records. A
 * tick column flips a schedule's Active flag on the server. Export and Import move schedules to
 * and from JSON .schedule files, resetting ID, Active and DueDate so that imported copies are
 * saved as new, inactive records of the current document. Editor setup hides or disables fields
 * and pages according to the document type and the Frequency, Threshold and ScheduleType values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;
using ObmeLor;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Microsoft.Win32;
using Syncfusion.Linq;

namespace PRS.Shared
{
    class ScheduleItemGrid : DynamicDataGrid<Schedule>
    {
        readonly ImageSource disabled = Lucide.circle_x;
        readonly ImageSource tick = Lucide.check_circle;

        protected override void Init()
        {
            base.Init();
            // The tick column reads Active and calls CheckClick on a click, so Active is shown
            // through the icon rather than as a plain column.
            ActionColumns.Add(new DynamicTickColumn<Schedule, bool>(x => x.Active, tick, tick, disabled, CheckClick));

            HiddenColumns.Add(x => x.Active);
            HiddenColumns.Add(x => x.Title);
            HiddenColumns.Add(x => x.DocumentClass);

            AddButton("Export", Lucide.download, SaveSchedules);
            AddEditButton("Import", Lucide.upload, LoadSchedules);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }

        public CoreTable Schedules { get; set; }
        /// <summary>
        /// These identify the owning document: Reload filters on DocumentID, and new, saved,
        /// imported and exported schedules are stamped with both values.
        /// </summary>
        public Type DocumentType { get; set; }
        public Guid DocumentID { get; set; }

        /// <summary>
        /// Reads a .schedule file and saves every schedule in it as a new record on the current
        /// document.
        /// </summary>
        private bool LoadSchedules(Button sender, CoreRow[] rows)
        {
            if (rows.Length != 1)
            {
                MessageBox.Show("Please select only one row to process");
                return false;
            }

            CoreRow row = rows.First();

            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "PRS Schedule Files (*.schedule)|*.schedule";

            if (dialog.ShowDialog() == true)
            {
                Progress.Show("");
                string json = File.ReadAllText(dialog.FileName);
                Schedule[] schedules = new Schedule[0];

                try
                {
                    // A file that fails to parse as a Schedule array is reported by name, and
                    // nothing is saved.
                    schedules = Serialization.Deserialize<Schedule[]>(json);
                }
                catch
                {
                    Progress.Close();
                    MessageBox.Show($"[{Path.GetFileName(dialog.FileName)}] is not a valid schedule file!");

                    return false;
                }

                if (!schedules.Any())
                {
                    Progress.Close();
                    MessageBox.Show($"[{Path.GetFileName(dialog.FileName)}] does not contain any schedules!");
                    return false;
                }

                // Guid.Empty makes the save insert new rows instead of overwriting the source
                // records. Clearing Active and DueDate means each copy needs a due date before
                // CheckClick will let it be activated.
                foreach (Schedule schedule in schedules)
                {
                    schedule.DocumentID = DocumentID;
                    schedule.DocumentClass = DocumentType.EntityName();
                    schedule.ID = Guid.Empty;
                    schedule.Active = false;
                    schedule.DueDate = DateTime.MinValue;
                }

                new Client<Schedule>().Save(schedules, $"Imported from [{Path.GetFileName(dialog.FileName)}]");
                Progress.Close();
                MessageBox.Show($"{schedules.Length} schedules loaded from [{Path.GetFileName(dialog.FileName)}]");
            }

            return true;
        }

        /// <summary>
        /// Exports the selected schedules to JSON, using the same reset as Import so the file
        /// carries no IDs, activation or due dates.
        /// </summary>
        private bool SaveSchedules(Button sender, CoreRow[] rows)
        {
            if (rows.Any() == false)
            {
                MessageBox.Show("Please select at least one schedule before Exporting!");
                return false;
            }

            List<string> names = new();
            rows.ForEach(r => names.Add(r.Get<Schedule, string>(c => c.Title)));

            // The default name is built from the document type and the selected titles. For
            // example, Equipment with titles "Service" and "Oil/Filter" gives "Equipment (Service
            // + Oil/Filter)", and removing the invalid '/' leaves "Equipment (Service +
            // OilFilter)".
            string filename = $"{DocumentType.Name} ({string.Join(" + ", names)})";

            Path.GetInvalidFileNameChars().ForEach(c => filename = filename.Replace(c.ToString(), ""));
            Path.GetInvalidPathChars().ForEach(c => filename = filename.Replace(c.ToString(), ""));

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "PRS Schedule Files (*.schedule)|*.schedule";
            dialog.FileName = filename + ".schedule";
            dialog.AddExtension = false;

            if (dialog.ShowDialog() == true)
            {
                Progress.Show("");
                Filter<Schedule> criteria = null;

                // Builds one filter of the form ID = a OR ID = b …, seeded by the first row, so
                // that a single Load fetches full records for all selected rows.
                foreach (CoreRow row in SelectedRows)
                {
                    if (criteria is null)
                        criteria = Filter<Schedule>.Where(x => x.ID).IsEqualTo(row.Get<Schedule, Guid>(x => x.ID));
                    else
                        criteria = criteria.Or(x => x.ID).IsEqualTo(row.Get<Schedule, Guid>(x => x.ID));
                }

                Schedule[] schedules = new Client<Schedule>().Load(criteria);

                foreach (Schedule schedule in schedules)
                {
                    schedule.DocumentID = DocumentID;
                    schedule.DocumentClass = DocumentType.EntityName();
                    schedule.ID = Guid.Empty;
                    schedule.Active = false;
                    schedule.DueDate = DateTime.MinValue;
                }

                string json = schedules.Serialize();
                File.WriteAllText(dialog.FileName + ".schedule", json);
                Progress.Close();
                MessageBox.Show($"{SelectedRows.Length} schedules saved to [{Path.GetFileName(dialog.FileName)}]");
            }

            return false;
        }

        /// <summary>
        /// Toggles Active for one row. Schedules whose DueDate is still DateTime.MinValue, such as
        /// fresh imports, are refused.
        /// </summary>
        private bool CheckClick(CoreRow row)
        {
            if (row.Get<Schedule, DateTime>(x => x.DueDate).Equals(DateTime.MinValue))
            {
                MessageBox.Show("Schedule must have a due date!");
                return false;
            }

            // Active is re-read from the server instead of the grid row, so the flip applies to
            // the stored value. The save note records the direction of the change.
            using (Client<Schedule> client = new())
            {
                Schedule sched = client.Query(
                    FilterBuilder.IsEqualTo<Schedule, Guid>(Filter<Schedule>.Where(x => x.ID),
                        row.Get<Schedule, Guid>(x => x.ID)),
                    Columns.Required<Schedule>().Add(x => x.Active)).ToObjects<Schedule>().First();

                sched.Active = !sched.Active;
                client.Save(sched, sched.Active ? "Activated Schedule" : "Disabled Schedule");
            }

            return true;
        }

        protected override void Reload(Filters<Schedule> criteria, Columns<Schedule> columns, ref SortOrder<Schedule> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Adds the owning-document filter to whatever the caller passed, and replaces any
            // caller sort with DueDate ascending.
            criteria.Add(FilterBuilder.IsEqualTo<Schedule, Guid>(Filter<Schedule>.Where(x => x.DocumentID), DocumentID));
            sort = new SortOrder<Schedule>(x => x.DueDate);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override Schedule CreateItem()
        {
            // Throws because the new record needs DocumentClass derived from DocumentType.
            if (DocumentType is null)
                throw new Exception("Cannot create item when DocumentType is null.");

            Schedule result = base.CreateItem();
            result.DocumentClass = DocumentType.EntityName();
            result.DocumentID = DocumentID;

            // Schedules for custom modules and scheduled scripts start with ScheduleType.None;
            // GetEditor also hides that field for these types.
            if (DocumentType == typeof(CustomModule) || DocumentType == typeof(ScheduledScript))
            {
                result.ScheduleType = ScheduleType.None;
            }

            return result;
        }

        public override void SaveItem(Schedule item)
        {
            // A set DocumentType always overrides the item's class. Without one, the item must
            // already carry a non-blank DocumentClass.
            if (DocumentType is not null)
                item.DocumentClass = DocumentType.EntityName();
            else if (string.IsNullOrWhiteSpace(item.DocumentClass))
                throw new Exception("Cannot save item when DocumentType is null.");

            base.SaveItem(item);
        }

        /// <summary>
        /// Enables dependent editors from their controlling values. For example, Frequency 0
        /// disables Period and DueDate, Threshold 0 disables Trigger and DueThreshold, and
        /// KanbanType is enabled only for StockLevel.
        /// </summary>
        protected override void DoReconfigureEditors(DynamicEditorGrid grid, Schedule[] items)
        {
            base.DoReconfigureEditors(grid, items);
            IDynamicEditorControl? ctrl = grid.FindEditor("Frequency");
            if (ctrl != null)
            {
                int value = (int)ctrl.GetValue("Frequency");
                ctrl = grid.FindEditor("Period");
                ctrl?.SetEnabled(value > 0);
                ctrl = grid.FindEditor("DueDate");
                ctrl?.SetEnabled(value > 0);
            }

            ctrl = grid.FindEditor("Threshold");
            if (ctrl != null)
            {
                int value = (int)ctrl.GetValue("Threshold");
                ctrl = grid.FindEditor("Trigger");
                ctrl?.SetEnabled(value > 0);
                ctrl = grid.FindEditor("DueThreshold");
                ctrl?.SetEnabled(value > 0);
            }

            ctrl = grid.FindEditor("ScheduleType");
            if (ctrl != null)
            {
                ScheduleType value = (ScheduleType)ctrl.GetValue("ScheduleType");
                ctrl = grid.FindEditor("KanbanType");
                ctrl?.SetEnabled(value == ScheduleType.StockLevel);
            }

        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // Only documents of these types have listed columns swapped for a NullEditor; other
            // document types get the base editor for every column.
            List<Type> types = new()
            {
                typeof(CustomModule),
                typeof(ScheduledScript),
                typeof(Employee),
                typeof(Equipment)
            };

            List<string> properties = new();
            // ScheduleType is hidden for every type in the list. An Equipment schedule matches no
            // branch below, so ScheduleType is the only field hidden for it.
            properties.Add("ScheduleType");

            var cls = ((Schedule)item).DocumentType();

            if (cls == typeof(CustomModule) || cls == typeof(ScheduledScript))
            {
                properties.AddRange([
                    "Description",
                    "LeadTime",
                    "EmployeeLink.ID",
                    "ManagerLink.ID",
                    "Report.ID",
                    "Threshold",
                    "Trigger",
                    "DueThreshold",
                    "Rollover",
                    "QAForm"]);
            }
            else if (cls == typeof(Employee))
            {
                properties.AddRange([
                    "Description",
                    "EmployeeLink.ID",
                    "Threshold",
                    "Trigger",
                    "DueThreshold"]);
            }
            else if (cls == typeof(Customer))
            {
                properties.AddRange([
                    "Threshold",
                    "Trigger",
                    "DueThreshold"]);

            }

            if (types.Contains(cls) && properties.Contains(column.ColumnName))
                return new NullEditor();
            return base.GetEditor(item, column);
        }

        public override DynamicEditorPages LoadEditorPages(Schedule item)
        {
            var pages = base.LoadEditorPages(item);
            // The loop walks a snapshot from ToArray, so rebuilding pages without the current page
            // does not disturb the enumeration.
            foreach (var page in pages.ToArray())
            {
                // The Kanban page is kept only for StockLevel schedules and the Job page only for
                // DateBased ones.
                if (page is IDynamicOneToManyGrid<Schedule, Kanban> && item.ScheduleType != ScheduleType.StockLevel)
                {
                    pages = new(pages.Where(x => x != page));
                }
                else if (page is IDynamicOneToManyGrid<Schedule, Job> && item.ScheduleType != ScheduleType.DateBased)
                {
                    pages = new(pages.Where(x => x != page));
                }
            }
            return pages;
        }

        protected override void DefineLookups(ILookupEditorControl sender, Schedule[] items, bool async = true)
        {
            base.DefineLookups(sender, items, async);
        }
    }
}
