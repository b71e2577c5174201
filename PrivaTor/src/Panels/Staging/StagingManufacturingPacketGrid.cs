/*
 * Grid of staging manufacturing packets scoped to one StagingSetout; the class is marked obsolete.
 * Assigning StagingSetout reconfigures the grid options and refreshes the rows. Reload then shows
 * packets of that setout, or packets whose manufacturing packet's setout number contains the
 * setout's number. New records take the setout's ID and job. In the editor, the ITP lookup is
 * filled with the chosen job's ITPs whenever Job.ID changes, and once on load when a single item
 * with a job is being edited.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Selnoto.Classes;

#pragma warning disable CS0618 // Type or member is obsolete
namespace PrivaTor.Panels.Staging
{
    [Obsolete]
    public class StagingManufacturingPacketGrid : DynamicDataGrid<StagingManufacturingPacket>
    {
        public StagingSetout StagingSetout
        {
            // Setting this re-runs DoReconfigure, so AddRows follows the new setout's ID, then
            // reloads through Reload with the new filter.
            get => _stagingSetout;
            set
            {
                _stagingSetout = value;
                Reconfigure();
                Refresh();
            }
        }
        private StagingSetout _stagingSetout = new StagingSetout();

        public StagingManufacturingPacketGrid() : base()
        {
            // These ID and code columns are still loaded but not shown, because the editor and
            // lookups read them.
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.ITP.ID);
            HiddenColumns.Add(x => x.ITP.Code);
            HiddenColumns.Add(x => x.ManufacturingPacket.ID);
            HiddenColumns.Add(x => x.Template.ID);

        }

        protected override void AfterLoad(IDynamicEditorForm editor, StagingManufacturingPacket[] items)
        {
            base.AfterLoad(editor, items);
            StagingManufacturingPacketGrid_OnEditorLoaded(editor, items);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.RecordCount = true;
            options.DeleteRows = true;
            // New rows are allowed only when there is a setout to attach them to, because
            // CreateItem copies its ID.
            options.AddRows = StagingSetout.ID != Guid.Empty;
            options.MultiSelect = false;
            options.ImportData = false;
        }

        private void StagingManufacturingPacketGrid_OnEditorLoaded(IDynamicEditorForm editor, StagingManufacturingPacket[] items)
        {
            // Only single-item edits with a job get the ITP lookup preloaded; multi-item edits are
            // left as they are.
            if (items.Length == 1 && items.First().Job.ID != Guid.Empty)
            {
                var item = items.First();

                // Deferred through the dispatcher. The item's ITP.ID is captured before the
                // lookups load, then written back to the item and pushed into the editor, so the
                // editor ends up showing the item's existing ITP.
                Dispatcher.BeginInvoke(() =>
                {
                    var ID = item.ITP.ID;

                    LoadITPLookups(editor, item.Job.ID);

                    item.ITP.ID = ID;
                    if (item.ITP.ID != Guid.Empty)
                        (editor.FindEditor("ITP.ID") as ILookupEditorControl)!
                            .SetValue("ITP.ID", item.ITP.ID);
                });
            }
        }

        private void LoadITPLookups(IDynamicEditorForm editor, Guid value)
        {
            // Does nothing if the form has no ITP.ID lookup editor.
            if (editor.FindEditor("ITP.ID") is ILookupEditorControl editorControl)
            {
                // Fetches only the ID, Code and Description of the ITPs belonging to the given
                // job.
                var result = new Client<JobITP>().Query(
                        FilterBuilder.IsEqualTo<JobITP, Guid>(Filter<JobITP>.Where<Guid>(y => y.Job.ID), value),
                        Columns.None<JobITP>()
                            .Add(x => x.ID, x => x.Code, x => x.Description));

                // The Display column is added after the query and filled row by row with the
                // formatted lookup text that the editor shows.
                result.Columns.Add(new CoreColumn() { ColumnName = "Display", DataType = typeof(string) });
                foreach (var row in result.Rows)
                {
                    var data = row.ToDictionary("Display");
                    row["Display"] = LookupFactory.FormatLookup<JobITP>(data, []);
                }

                editorControl.LoadLookups(result);
            }
        }

        protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor,
            StagingManufacturingPacket[] items, string name, object? value)
        {
            // When the job changes, the ITP list is reloaded for the new job. The base handling
            // still runs afterwards.
            if (name.Equals("Job.ID"))
            {
                LoadITPLookups(editor, (Guid)value);
            }
            return base.EditorValueChanged(editor, items, name, value);
        }

        public override StagingManufacturingPacket CreateItem()
        {
            var record = base.CreateItem();
            // Links the new packet to the current setout and defaults its job to the setout's job.
            record.StagingSetout.ID = StagingSetout.ID;
            record.Job.ID = StagingSetout.Job.ID;
            return record;
        }

        protected override void Reload(Filters<StagingManufacturingPacket> criteria, Columns<StagingManufacturingPacket> columns, ref SortOrder<StagingManufacturingPacket>? sort,
            System.Threading.CancellationToken token, Action<CoreTable, Exception?> action)
        {
            if (StagingSetout.ID == Guid.Empty)
            {
                // With no setout, the filter asks for rows whose own ID is empty instead of
                // loading every packet.
                criteria.Add(Filter<StagingManufacturingPacket>.Where(x => x.ID).IsEqualTo(Guid.Empty));
            }
            else
            {
                // The Or branch also picks up packets of other setouts by number. For example, a
                // setout numbered "S12" also matches a manufacturing packet whose setout number is
                // "S123".
                criteria.Add(Filter<StagingManufacturingPacket>.Where(x => x.StagingSetout.ID).IsEqualTo(StagingSetout.ID)
                .Or(x => x.ManufacturingPacket.Setout.Number).Contains(StagingSetout.Number));
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
