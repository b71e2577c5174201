/*
 * Ties together three grids for one quote: the quote's cost sheets, plus the items and activities
 * of whichever cost sheet is selected. Setting Master passes the quote to the cost sheet grid and
 * the items grid. Selecting a cost sheet makes it the master of the item and activity grids, and
 * changes in either of those grids refresh the cost sheet grid. A save of cost sheets records each
 * row's original cost sheet link before saving, and afterwards resets the rows whose link changed.
 * Adding a kit creates a matching item line and labour activity line, each placed after the
 * current last sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using Selnoto.Classes;

namespace PrivaTor
{
    public partial class QuoteCostSheets : IMasterDetailControl<Quote>, IPanel<Quote>
    {
        public new Quote? Master { 
            get => CostSheets.Master; 
            set
            {
                CostSheets.Master = value; 
                Items.Quote = value;
            } 
        }

        /// <summary>
        /// Maps each saved QuoteCostSheet ID to the cost sheet ID it had before editing.
        /// CostSheets_OnBeforeSave fills it and CostSheets_OnAfterSave reads it, so the two must
        /// run in that order.
        /// </summary>
        private Dictionary<Guid, Guid> costsheetids;

        public QuoteCostSheets()
        {
            InitializeComponent();
        }

        public bool IsReady { get; set; } = false;

        public void CreateToolbarButtons(IPanelHost host)
        {
            QuoteSetupActions.Standard(host);
        }

        public string SectionName => "Quote Costsheets";

        public DataModel? DataModel(Selection selected)
        {
            // Only the IDs of the selected cost sheet rows are used, so the data model covers
            // exactly those rows.
            Guid[] cids = CostSheets.ExtractValues(x => x.ID, selected).ToArray();
            
            return new BaseDataModel<QuoteCostSheet>(
                new Filter<QuoteCostSheet>(x => x.ID).InList( cids)
            );
        }

        public void Heartbeat(TimeSpan time)
        {

        }

        public void Refresh()
        {
            CostSheets.Refresh(false, true);
            Items.Refresh(false, true);
            Activities.Refresh(false, true);
        }

        public Dictionary<string, Object[]> Selected()
        {
            return new Dictionary<string, Object[]>();
        }

        public void Setup()
        {
            CostSheets.Refresh(true, false);
            Items.Refresh(true, false);
            Activities.Refresh(true, false);
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        private void Items_OnChanged(object? sender, EventArgs args)
        {
            CostSheets.Refresh(false, true);
        }

        private void Activities_OnChanged(object? sender, EventArgs e)
        {
            CostSheets.Refresh(false, true);
        }

        private void CostSheets_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // With no row selected, obj is null, which clears the master of both child grids
            // before they refresh.
            var obj = e.Rows?.FirstOrDefault()?.ToObject<QuoteCostSheet>();

            Items.Master = obj;
            Items.Refresh(false, true);

            Activities.Master = obj;
            Activities.Refresh(false, true);
        }

        private void CostSheets_OnBeforeSave(IDynamicEditorForm editor, BaseObject[] items)
        {
            // GetOriginalValue reads the ID the cost sheet link had before the editor changed it,
            // so the map holds the old link, not the new one.
            costsheetids = items.Cast<QuoteCostSheet>().Select(x => new KeyValuePair<Guid, Guid>(x.ID, x.CostSheet.GetOriginalValue(c => c.ID))).ToDictionary();
        }

        private void CostSheets_OnAfterSave(IDynamicEditorForm editor, BaseObject[] items)
        {
            foreach (var cost in items.OfType<QuoteCostSheet>())
            {
                // A row that is missing from the map leaves id at its default, so it counts as
                // changed whenever its cost sheet ID differs from that default.
                costsheetids.TryGetValue(cost.ID, out var id);
                if (cost.CostSheet.ID != id)
                {
                    // reset the cost sheet
                    QuoteCostSheetItemGrid.SetupCostSheet(cost.ID, cost.CostSheet.ID);
                }
            }
        }

        private void Items_AddEvent()
        {
            var items = Items.Data.Rows
                .Select(x => x.Get<QuoteCostSheetItem, Guid>(x => x.Kit.ID, true))
                .ToHashSet();
            var acts = Activities.Data.Rows
                .Select(x => x.Get<QuoteCostSheetActivity, Guid>(x => x.Kit.ID, true))
                .ToHashSet();

            // Kits that already have both an item line and an activity line are left out of the
            // picker, because adding them would create nothing.
            var dupes = items.Where(acts.Contains).ToArray();

            if (MultiSelectDialog.SelectItem<Kit>(out var kit, new Filter<Kit>(x => x.ID).NotInList(dupes), Columns.None<Kit>().Add<string>(x => x.Description)))
            {
                // A kit that already has one of the two lines gets only the missing one.
                if (!items.Contains(kit.ID))
                {
                    if (Items.Master != null)
                    {
                        // Finds the highest existing sequence: rows at 3 and 7 give 7, so the new
                        // item gets 8. With no rows, the item keeps its default sequence.
                        var sequence = default(long?);
                        foreach(var row in Items.Data.Rows)
                        {
                            var seq = row.Get<QuoteCostSheetItem, long>(x => x.Sequence, true);
                            if (!sequence.HasValue || seq > sequence.Value)
                                sequence = seq;
                        }


                        var item = new QuoteCostSheetItem
                        {
                            Type = QuoteCostSheetItemLineType.Item,
                            Description = kit.Description,
                        }; 
                        item.CostSheet.CopyFrom(Items.Master);
                        item.Kit.CopyFrom(kit);
                        if (sequence.HasValue)
                            item.Sequence = sequence.Value + 1;

                        Items.SaveItem(item);
                        Items.Refresh(false, true);
                    }
                }
                if (!acts.Contains(kit.ID))
                {
                    if (Activities.Master != null)
                    {
                        // Uses the same highest-sequence search as for items, over the activity
                        // rows only, so the two grids are numbered independently.
                        var sequence = default(long?);
                        foreach (var row in Activities.Data.Rows)
                        {
                            var seq = row.Get<QuoteCostSheetActivity, long>(x => x.Sequence, true);
                            if (!sequence.HasValue || seq > sequence.Value)
                                sequence = seq;
                        }

                        var act = new QuoteCostSheetActivity
                        {
                            Type = QuoteCostSheetActivityLineType.Labour,
                            Description = kit.Description,
                        };
                        act.CostSheet.CopyFrom(Activities.Master);
                        act.Kit.CopyFrom(kit);
                        if (sequence.HasValue)
                            act.Sequence = sequence.Value + 1;

                        Activities.SaveItem(act);
                        Activities.Refresh(false, true);
                    }
                }
            }
        }
    }

}
