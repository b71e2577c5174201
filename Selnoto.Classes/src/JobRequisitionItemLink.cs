/*
 * Defines a link to a job requisition item that carries a copy of the item's fields. Each
 * property's setter returns early on an unchanged value; otherwise it stores the value through
 * SetValue and raises OnPropertyChanged with the old and new values. Reads go through GetValue.
 * Attributes choose each property's editor and its place in editor order, from Product at 0 to
 * Status at 5, and declare delete actions for the Requisition and Product relationships.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobRequisitionItemLink : EntityLink<JobRequisitionItem>, IJobRequisitionItem
    {
        private Guid _id;

        /// <summary>
        /// ID is marked RequiredColumn and is edited through a popup over JobRequisitionItem
        /// records.
        /// </summary>
        [PopupEditor(typeof(JobRequisitionItem))]
        [RequiredColumn]
        public override Guid ID 
        {
            get => GetValue(ref _id);
            set {
                // The guard compares the raw field, while before is read through the getter, so
                // the reported old value is whatever GetValue returns.
                if (_id == value) return;
                var before = ID;
                SetValue(ref _id, value);
                OnPropertyChanged(nameof(ID), before, ID);
            }
        }

        private JobRequisitionLink _requisition;
        
        /// <summary>
        /// Requisition is declared with DeleteAction.Cascade, whereas Product below uses
        /// DeleteAction.Clear.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public JobRequisitionLink Requisition
        {
            get => GetValue(ref  _requisition);
            set
            {
                if (Equals(_requisition, value)) return;
                var before = Requisition;
                SetValue(ref  _requisition, value);
                OnPropertyChanged(nameof(Requisition), before, Requisition);
            }
        }
        
        private JobLink _job;

        [NullEditor]
        public JobLink Job
        {
            get => GetValue(ref  _job);
            set
            {
                if (Equals(_job, value)) return;
                var before = Job;
                SetValue(ref  _job, value);
                OnPropertyChanged(nameof(Job), before, Job);
            }
        }

        private ProductLink _product;

        [EntityRelationship(DeleteAction.Clear)]
        [EditorSequence(0)]
        public ProductLink Product
        {
            get => GetValue(ref  _product);
            set
            {
                if (Equals(_product, value)) return;
                var before = Product;
                SetValue(ref  _product, value);
                OnPropertyChanged(nameof(Product), before, Product);
            }
        }

        private string _notes;

        [EditorSequence(1)]
        [MemoEditor]
        public string Notes
        {
            get => GetValue(ref  _notes);
            set
            {
                // string.Equals is ordinal and case-sensitive, so a change in letter case alone
                // counts as a change and raises an event. Two nulls compare equal.
                if (string.Equals(_notes, value)) return;
                var before = Notes;
                SetValue(ref  _notes, value);
                OnPropertyChanged(nameof(Notes), before, Notes);
            }
        }
        
        private ProductStyleLink _style;

        [EditorSequence(2)]
        public ProductStyleLink Style
        {
            get => GetValue(ref  _style);
            set
            {
                if (Equals(_style, value)) return;
                var before = Style;
                SetValue(ref  _style, value);
                OnPropertyChanged(nameof(Style), before, Style);
            }
        }
        
        private double _qty;

        [EditorSequence(3)]
        public double Qty
        {
            get => GetValue(ref  _qty);
            set
            {
                // This is a plain double comparison. Assigning NaN when the value is already NaN
                // still passes the guard, because NaN never equals itself, so a change event is
                // raised each time.
                if (_qty == value) return;
                var before = Qty;
                SetValue(ref  _qty, value);
                OnPropertyChanged(nameof(Qty), before, Qty);
            }
        }

        private StockDimensions _dimensions;
        
        [EditorSequence(4)]
        public StockDimensions Dimensions
        {
            get => GetValue(ref  _dimensions);
            set
            {
                if (Equals(_dimensions, value)) return;
                var before = Dimensions;
                SetValue(ref  _dimensions, value);
                OnPropertyChanged(nameof(Dimensions), before, Dimensions);
            }
        }

        private JobRequisitionItemStatus _status;

        [EditorSequence(5)]
        public JobRequisitionItemStatus Status
        {
            get => GetValue(ref  _status);
            set
            {
                if (_status == value) return;
                var before = Status;
                SetValue(ref  _status, value);
                OnPropertyChanged(nameof(Status), before, Status);
            }
        }

        private PurchaseOrderItemLink _purchaseOrderItem;

        /// <summary>
        /// Marked obsolete in favour of JobRequisitionItemPurchaseOrderItem. Its setter still
        /// stores the value and reports changes like the other properties.
        /// </summary>
        [Obsolete("Replaced with JobRequisitionItemPurchaseOrderItem")]
        [NullEditor]
        public PurchaseOrderItemLink PurchaseOrderItem
        {
            get => GetValue(ref  _purchaseOrderItem);
            set
            {
                if (Equals(_purchaseOrderItem, value)) return;
                var before = PurchaseOrderItem;
                SetValue(ref  _purchaseOrderItem, value);
                OnPropertyChanged(nameof(PurchaseOrderItem), before, PurchaseOrderItem);
            }
        }
        
        public JobRequisitionItemLink() : base()
        {
            
        }

        private DateTime _cancelled;

        public DateTime Cancelled
        {
            get => GetValue(ref _cancelled);
            set
            {
                // DateTime.Equals compares ticks only, so two values that differ only in Kind
                // count as equal and leave the field unchanged.
                if (DateTime.Equals(_cancelled, value)) return;
                var before = Cancelled;
                SetValue(ref _cancelled, value);
                OnPropertyChanged(nameof(Cancelled), before, Cancelled);
            }
        }
    }
}
