/*
 * Shows the activity lines of one quote cost sheet, limited to the current Master and drawn by a
 * UI component that tells header rows from item rows. Reload appends the master-detail filter, so
 * a master with an empty ID loads nothing and also blocks creating items. Adding is handed to
 * AddEvent subscribers instead of the base editor. The row menu inserts an item under a row's kit,
 * and deleting a header also deletes the item rows sharing its kit ID.
 */
#nullable disable
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;

namespace PrivaTor
{
    class QuoteCostSheetActivityGrid : DynamicDataGrid<QuoteCostSheetActivity>, IMasterDetailControl<QuoteCostSheet>, IMasterDetailControl<QuoteCostSheet, QuoteCostSheetActivity>
    {
        public event Action AddEvent;
        public QuoteCostSheet Master { get; set; }
        /// <summary>
        /// With no master, or one whose ID is empty, this is a None filter, so the grid loads no
        /// rows instead of every activity.
        /// </summary>
        public Filter<QuoteCostSheetActivity> MasterDetailFilter => Master is { } master && master.ID != Guid.Empty
            ? Filter<QuoteCostSheetActivity>.Where(x => x.CostSheet.ID).IsEqualTo((Guid?)master.ID)
            : new Filter<QuoteCostSheetActivity>().None();
        
        public QuoteCostSheetActivityGrid()
            :base()
        {
            // Type and Kit.ID are hidden from view, but the menu, delete and header checks all
            // read both values from each row.
            HiddenColumns.Add(x => x.Type);
            HiddenColumns.Add(x => x.Kit.ID);
            ActionColumns.Add(new DynamicMenuColumn(MenuBuild));
        }
        
        private void MenuBuild(DynamicMenuColumn column, CoreRow row)
        {
            // No menu is built for a null row.
            if (row == null)
                return;

            column.GetMenu().AddItem("New Item", null, row, NewItem);
        }

        private void NewItem(CoreRow row)
        {
            // The new item takes the clicked row's Kit.ID. Only if the editor confirms is it added
            // to both Data and MasterData, with the two rows linked in _recordmap. It is then
            // moved to just below the clicked row, so clicking index 3 places it at index 4. On
            // cancel nothing is added.
            var item = CreateItem();
            item.Type = QuoteCostSheetActivityLineType.Item;
            item.Kit.ID = row.Get<QuoteCostSheetActivity, Guid>(x => x.Kit.ID);
            if(EditItems(new [] { item }))
            {
                var r = Data.NewRow(false);
                ObjectToRow(item, r);
                Data.Rows.Add(r);
                var m = MasterData.NewRow(false);
                ObjectToRow(item, m);
                MasterData.Rows.Add(m);

                _recordmap[r] = m;
                InvalidateGrid();
                MoveRows(new CoreRow[] { r }, row.Index + 1, false);
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;            
        }

        protected override void OnColumnsLoaded(List<DynamicColumnBase> columns, DynamicGridColumnGroupings groupings)
        {
            base.OnColumnsLoaded(columns, groupings);
            // Drops whichever column the base load put first.
            columns.RemoveAt(0);
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // No item is created here; with no subscriber, Add does nothing.
            AddEvent?.Invoke();
        }

        protected override void Reload(Filters<QuoteCostSheetActivity> criteria, Columns<QuoteCostSheetActivity> columns, ref SortOrder<QuoteCostSheetActivity> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            criteria.Add(MasterDetailFilter);
            
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            if (!base.CanCreateItems())
                return false;

            // Creation needs a master whose ID is not empty.
            return (Master?.ID ?? Guid.Empty) != Guid.Empty;
        }
        
        public override QuoteCostSheetActivity CreateItem()
        {
            var result = base.CreateItem();
            // Without a master, the item gets an empty cost sheet ID and is synchronised against a
            // blank sheet.
            result.CostSheet.ID = Master?.ID ?? Guid.Empty;
            result.CostSheet.Synchronise(Master??new QuoteCostSheet());
            return result;
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            var deleteRows = new HashSet<CoreRow>();

            // Maps kit ID to every item row in the whole grid, not just to the rows passed in.
            var dict = Data.Rows.Where(x => x.Get<QuoteCostSheetActivity, QuoteCostSheetActivityLineType>(y => y.Type)==QuoteCostSheetActivityLineType.Item)
                .GroupByDictionary(x => x.Get<QuoteCostSheetActivity, Guid>(y => y.Kit.ID));
                            
            foreach (var row in rows)
            {
                // The set keeps a child that was also selected from being passed to the base
                // delete twice.
                deleteRows.Add(row);
                if (row.Get<QuoteCostSheetActivity, QuoteCostSheetActivityLineType>(x => x.Type) == QuoteCostSheetActivityLineType.Header)
                {
                    if (dict.TryGetValue(row.Get<QuoteCostSheetActivity, Guid>(x => x.Kit.ID), out var children))
                    {
                        foreach (var child in children)
                        {
                            deleteRows.Add(child);
                        }
                    }
                }
            }
            
            base.DeleteItems(deleteRows.ToArray());
        }

        protected override IDynamicGridUIComponent CreateUIComponent()
        {
            return new UIComponent(this)
            {
                Parent = this
            };
        }

        class UIComponent : QuoteCostSheetItemGrid.UIComponent<QuoteCostSheetActivity>
        {
            public UIComponent(QuoteCostSheetActivityGrid grid)
                : base(grid)
            {
                
            }

            protected override bool IsHeader(CoreRow row)
            {
                // The base component uses both IsHeader overloads to style rows and items as
                // headers or lines.
                return row.Get<QuoteCostSheetActivity, QuoteCostSheetActivityLineType>(x => x.Type) == QuoteCostSheetActivityLineType.Header;
            }

            protected override bool IsHeader(QuoteCostSheetActivity item)
            {
                return item.Type == QuoteCostSheetActivityLineType.Header;
            }            
        }
    }
}
