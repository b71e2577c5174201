/*
 * Shows and edits the SupplierDiscount rows of one Job, set through the Job property. Reload
 * narrows every query to that job's ID, or to no rows when no saved job is set. CanCreateItems and
 * CreateItem allow and link new rows only for a job with a non-empty ID. GetEditor keeps the job
 * link out of editing and captions the Value editor with the discount group's type. Column layouts
 * are stored under the "JobSupplierDiscounts" tag.
 */
using System;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class JobSupplierDiscountGrid: DynamicDataGrid<SupplierDiscount>
    {
        public Job? Job { get; set; }
        
        protected override void Init()
        {
            base.Init();
            // The column layout is saved and loaded under this tag, so changing it loses users'
            // saved column choices.
            ColumnsTag = "JobSupplierDiscounts";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            // Value uses format F2, so a discount of 12.5 shows as "12.50". Type and Value are
            // aligned right.
            var columns = new DynamicGridColumns<SupplierDiscount>
            {
                { x => x.Group.Supplier.Code, 150 },
                { x => x.Group.Supplier.Name },
                { x => x.Group.Code, 200 },
                { x => x.Group.Description },
                { x => x.Group.Type, 70, "", "", Alignment.MiddleRight },
                { x=> x.Value, 80, "", "F2", Alignment.MiddleRight }
            };
            return columns;
        }

        protected override void Reload(Filters<SupplierDiscount>? criteria, Columns<SupplierDiscount> columns, ref SortOrder<SupplierDiscount>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // With no saved job selected, a None filter returns no rows instead of every discount
            // from every job.
            criteria.Add(Job != null && Job.ID != Guid.Empty
                ? Filter<SupplierDiscount>.Where(x => x.Job.ID).IsEqualTo(Job.ID)
                : new Filter<SupplierDiscount>().None());
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// A null Job or an unsaved one with an empty ID gives Guid.Empty, which disables adding
        /// rows even when the base grid allows it.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && (Job?.ID ?? Guid.Empty) != Guid.Empty;

        public override SupplierDiscount CreateItem()
        {
            var item = base.CreateItem();

            // The ID is written first, then the link's other fields are synchronised from Job, or
            // from a blank Job when Job is null.
            item.Job.ID = Job?.ID ?? Guid.Empty;
            item.Job.Synchronise(Job ?? new Job());

            return item;
        }

        public DataModel DataModel(Selection selection)
        {
            // Takes the IDs of the rows in the given selection and builds a model over exactly
            // those discounts.
            var ids = ExtractValues(x => x.ID, selection).ToArray();

            return new BaseDataModel<SupplierDiscount>(Filter<SupplierDiscount>.Where(x => x.ID).InList(ids));
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // Job ID columns get a NullEditor so a discount cannot be moved to another job from
            // this grid.
            if (column.ColumnName == CoreUtils.GetFullPropertyName<SupplierDiscount>(x => x.Job.ID, "."))
            {
                return new NullEditor();
            }
            
            var result = base.GetEditor(item, column);
            
            // When the Value editor exists, its caption becomes the group's Type text, so the user
            // sees what kind of value is being entered.
            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<SupplierDiscount>(x => x.Value, ".")) && result != null)
            {
                if (item is SupplierDiscount discount)
                    result.Caption = $"{discount.Group.Type}";
            }

            return result;
        }
    }
}
