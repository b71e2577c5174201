/*
 * Defines a stock movement batch, a link type that carries a subset of its columns, a many-to-many
 * join between batches and documents, a count aggregate over that join, and the lookup for stock
 * movements. The count aggregate matches each join row's Entity.ID to a batch ID, and the batch's
 * Documents property is bound to it through its Aggregate attribute. Every property stores its
 * value in a private backing field through the base class's GetValue and SetValue.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Counts the document join rows for each batch. For example, a batch with three attached
    /// documents gets Documents = 3.
    /// </summary>
    public class StockMovementBatchDocumentCount : CoreAggregate<StockMovementBatch, StockMovementBatchDocument, Guid>
    {
        /// <summary>
        /// This is the join key: the join row's Entity.ID must equal the batch's ID for the row to
        /// count toward that batch.
        /// </summary>
        public override Dictionary<Expression<Func<StockMovementBatchDocument, object>>, Expression<Func<StockMovementBatch, object>>> Links =>
            new()
            {
                { StockMovementBatchDocument => StockMovementBatchDocument.Entity.ID, StockMovementBatch => StockMovementBatch.ID }
            };

        /// <summary>
        /// Counts join row IDs. This field is only a target for Count; no value from it is summed.
        /// </summary>
        public override Expression<Func<StockMovementBatchDocument, Guid>> Aggregate => x => x.ID;
        public override AggregateCalculation Calculation => AggregateCalculation.Count;
    }

    [UserTracking(typeof(StockMovement))]
    public class StockMovementBatch : Entity, IRemotable, IPersistent, IStockMovementBatch, ILicense<WarehouseLicense>
    {
        [EditorSequence(1)]
        [EnumLookupEditor(typeof(StockMovementBatchType))]
        public StockMovementBatchType Type { get => GetValue(ref fka); set => SetValue(ref fka, value); } StockMovementBatchType fka;

        [EditorSequence(2)]
        [TimestampEditor]
        public DateTime TimeStamp { get => GetValue(ref fkb); set => SetValue(ref fkb, value); } DateTime fkb;

        [EditorSequence(3)]
        public EmployeeLink Employee { get => GetValue(ref fkc); set => SetValue(ref fkc, value); } EmployeeLink fkc;

        /// <summary>
        /// Notes on this instance.
        /// </summary>
        [EditorSequence(4)]
        [MemoEditor]
        public string? Notes { get => GetValue(ref fkd); set => SetValue(ref fkd, value); } string? fkd;

        /// <summary>
        /// Number of documents attached to this batch.
        /// </summary>
        [Aggregate(typeof(StockMovementBatchDocumentCount))]
        [NullEditor]
        public int Documents { get => GetValue(ref fke); set => SetValue(ref fke, value); } int fke;

        /// <summary>
        /// Has no editor attributes, unlike the numbered properties above it.
        /// </summary>
        public PickingListLink? PickingList { get => GetValue(ref fkf); set => SetValue(ref fkf, value); } PickingListLink? fkf;

        /// <summary>
        /// Kept only so that older data still resolves; ObsoleteProperty names PickingList as the
        /// property that takes its place.
        /// </summary>
        [Obsolete("Replaced by PickingList")]
        [ObsoleteProperty(nameof(PickingList))]
        public RequisitionLink? Requisition { get => GetValue(ref fkg); set => SetValue(ref fkg, value); } RequisitionLink? fkg;

    }

    /// <summary>
    /// Deleting a join row needs the same permission as editing a batch, so CanDelete reuses
    /// CanEdit.
    /// </summary>
    [UserTracking(typeof(StockMovement))]
    [EntitySecurity(CanView = typeof(CanView<StockMovementBatch>), CanEdit = typeof(CanEdit<StockMovementBatch>), CanDelete = typeof(CanEdit<StockMovementBatch>))]
    public class StockMovementBatchDocument : EntityDocument<StockMovementBatchLink>, ILicense<WarehouseLicense>, IManyToMany<StockMovementBatch, Document>
    {
    }

    /// <summary>
    /// Copies Type, Notes, Documents and Employee next to ID, so code holding the link can read
    /// them without loading the batch. None of these copies can be edited here.
    /// </summary>
    public class StockMovementBatchLink : EntityLink<StockMovementBatch>, IStockMovementBatch
    {
        [EnumLookupEditor(typeof(StockMovementBatchType), Visible = Visible.Optional, Editable = Editable.Hidden)]
        public StockMovementBatchType Type { get => GetValue(ref fkh); set => SetValue(ref fkh, value); } StockMovementBatchType fkh;

        [MemoEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string? Notes { get => GetValue(ref fki); set => SetValue(ref fki, value); } string? fki;

        [NullEditor]
        public int Documents { get => GetValue(ref fkj); set => SetValue(ref fkj, value); } int fkj;

        /// <summary>
        /// ID is overridden only to attach a popup editor for choosing a batch.
        /// </summary>
        [PopupEditor(typeof(StockMovementBatch))]
        public override Guid ID { get => GetValue(ref fkk); set => SetValue(ref fkk, value); } Guid fkk;

        [NullEditor]
        public EmployeeLink? Employee { get => GetValue(ref fkl); set => SetValue(ref fkl, value); } EmployeeLink? fkl;
    }

    public class StockMovementLookups : EntityLookup<StockMovement>
    {
        public override Filter<StockMovement> DefineFilter()
        {
            return null!;
        }

        public override Columns<StockMovement> DefineColumns()
        {
            // Starts from the base lookup columns and adds location, product, style, job, quantity
            // and unit size. The null-forgiving operators cover the optional navigation
            // properties.
            return (base.DefineColumns()
                .Add<string>(x => x.Location!.Code))
                .Add<string>(x => x.Product!.Code)
                .Add<string>(x => x.Style!.Description)
                .Add<string>(x => x.Job!.JobNumber)
                .Add<double>(x => x.Qty)
                .Add<string>(x => x.Dimensions!.UnitSize);
        }

        /// <summary>
        /// Sorts oldest first; rows with the same Date are then ordered by System, highest first.
        /// </summary>
        public override SortOrder<StockMovement> DefineSortOrder()
        {
            return new SortOrder<StockMovement>(x => x.Date, SortDirection.Ascending)
                .ThenBy(x => x.System, SortDirection.Descending);
        }
    }

}
