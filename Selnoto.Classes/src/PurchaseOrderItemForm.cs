/*
 * Sets up purchase order items for digital forms and defines the link other records use to point
 * at a purchase order item. PurchaseOrderItemForm is the form instance type, numbered with the
 * "PF" prefix and guarded by the purchase order's view and edit permissions. One lookup offers
 * only active digital forms that apply to purchase order items, and a second class takes its
 * lookups unchanged from the generic form-instance base. PurchaseOrderItemLink holds the item's ID
 * together with many of the item's fields, most of them shown read-only or hidden, so rows that
 * hold the link can read those fields.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    /// <summary>
    /// Editing and deleting a form both need edit rights on the purchase order, matching the
    /// allocation class.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<PurchaseOrder>), CanEdit = typeof(CanEdit<PurchaseOrder>), CanDelete = typeof(CanEdit<PurchaseOrder>))]
    public class PurchaseOrderItemForm : FixedEntityForm<PurchaseOrderItem, PurchaseOrderItemLink, PurchaseOrderItemForm>, IDigitalForm<PurchaseOrderItem>
    {
        /// <summary>
        /// Numbers new form instances after this prefix.
        /// </summary>
        public override string AutoIncrementPrefix()
        {
            return "PF";
        }
    }

    /// <summary>
    /// Supplies the form picker used when a digital form is attached to a purchase order item.
    /// </summary>
    public class DigitalFormPurchaseOrderItemFormLookups : LookupDefinitionGenerator<DigitalForm, PurchaseOrderItemForm>
    {
        public override Filter<DigitalForm> DefineFilter(PurchaseOrderItemForm[] items)
        {
            // The filter ignores the given form instances and always yields the same set: forms
            // that are active and whose AppliesTo text is exactly "PurchaseOrderItem".
            return Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true).And(x => x.AppliesTo).IsEqualTo("PurchaseOrderItem");
        }

        /// <summary>
        /// Returns no columns, because the filter above needs no values from the form instances.
        /// </summary>
        public override Columns<PurchaseOrderItemForm> DefineFilterColumns()
        {
            return Columns.None<PurchaseOrderItemForm>();
        }
    }

    /// <summary>
    /// Adds nothing; its lookups come from DigitalFormInstanceLookups with the item, link and form
    /// types.
    /// </summary>
    public class PurchaseOrderItemFormLookups : DigitalFormInstanceLookups<PurchaseOrderItem, PurchaseOrderItemLink, PurchaseOrderItemForm>
	{
	}

    /// <summary>
    /// Besides the ID, each property mirrors a purchase order item field that holders of this link
    /// can read.
    /// </summary>
    public class PurchaseOrderItemLink : EntityLink<PurchaseOrderItem>
    {
        /// <summary>
        /// The popup lists the purchase order ID, tax rate, tax amounts, cost centre and purchase
        /// GL as extra item columns for the item picker; the ID is also a required column.
        /// </summary>
        [PopupEditor(typeof(PurchaseOrderItem), 
            nameof(PurchaseOrderItem.PurchaseOrder) + "." + nameof(Entity.ID),
            nameof(PurchaseOrderItem.TaxCode) + "." + nameof(TaxCode.Rate), 
            nameof(PurchaseOrderItem.Tax),
            nameof(PurchaseOrderItem.IncTax),
            nameof(PurchaseOrderItem.CostCentre) + "." + nameof(Entity.ID), 
            nameof(PurchaseOrderItem.PurchaseGL) + "." + nameof(Entity.ID))]
        [RequiredColumn]
        public override Guid ID
        {
            get => GetValue(ref _id);
            set => SetValue(ref _id, value);
        }
        private Guid _id;

        
        public JobLink Job
        {
            get => GetValue(ref _job);
            set => SetValue(ref _job, value);
        }
        private JobLink _job;

        /// <summary>
        /// Visible.Hide with Editable.Display keeps these fields off the screen and closed to edits
        /// while still holding them on the link.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Hide, Editable = Editable.Display)]
        public string Description
        {
            get => GetValue(ref _description);
            set => SetValue(ref _description, value);
        }

        private string _description;

        [DoubleEditor(Visible = Visible.Hide, Editable = Editable.Display)]
        public double Qty
        {
            get => GetValue(ref _qty);
            set => SetValue(ref _qty, value);
        }

        private double _qty;

        [CurrencyEditor(Visible = Visible.Hide, Editable = Editable.Display)]
        public double Cost
        {
            get => GetValue(ref _cost);
            set => SetValue(ref _cost, value);
        }

        private double _cost;

        [CodeEditor(Visible = Visible.Hide, Editable = Editable.Display)]
        public string SupplierCode
        {
            get => GetValue(ref _supplierCode);
            set => SetValue(ref _supplierCode, value);
        }

        private string _supplierCode;

        /// <summary>
        /// Both dates are display only; ReceivedDate is also a required column.
        /// </summary>
        [DateEditor(Editable = Editable.Display)]
        public DateTime DueDate
        {
            get => GetValue(ref _dueDate);
            set => SetValue(ref _dueDate, value);
        }

        private DateTime _dueDate;

        [DateEditor(Editable = Editable.Display)]
        [RequiredColumn]
        public DateTime ReceivedDate
        {
            get => GetValue(ref _receivedDate);
            set => SetValue(ref _receivedDate, value);
        }

        private DateTime _receivedDate;

        [TextBoxEditor(Editable = Editable.Display)]
        public string ReceivedReference
        {
            get => GetValue(ref _receivedReference);
            set => SetValue(ref _receivedReference, value);
        }

        private string _receivedReference;

        public ProductLink Product
        {
            get => GetValue(ref _product);
            set => SetValue(ref _product, value);
        }

        private ProductLink _product;

        public ProductStyleLink Style
        {
            get => GetValue(ref _style);
            set => SetValue(ref _style, value);
        }

        private ProductStyleLink _style;

        public StockDimensions Dimensions
        {
            get => GetValue(ref _dimensions);
            set => SetValue(ref _dimensions, value);
        }

        private StockDimensions _dimensions;

        public PurchaseOrderLink PurchaseOrder
        {
            get => GetValue(ref _purchaseOrder);
            set => SetValue(ref _purchaseOrder, value);
        }

        /// <summary>
        /// Reads from PurchaseOrder; the setter stores nothing, so writes through this name have no
        /// effect.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with PurchaseOrder"), ObsoleteProperty(nameof(PurchaseOrder))]
        public PurchaseOrderLink PurchaseOrderLink
        {
            get => PurchaseOrder;
            set { if (PurchaseOrderLink == value) return; }
        }

        private PurchaseOrderLink _purchaseOrder;

        public BillLineLink BillLine
        {
            get => GetValue(ref _billLine);
            set => SetValue(ref _billLine, value);
        }

        private BillLineLink _billLine;

        [NullEditor]
        public ConsignmentLink Consignment
        {
            get => GetValue(ref _consignment);
            set => SetValue(ref _consignment, value);
        }

        private ConsignmentLink _consignment;

        /// <summary>
        /// ExTax, Tax and IncTax use currency editors, while the rate sits in TaxRate behind a
        /// NullEditor.
        /// </summary>
        [CurrencyEditor]
        public double ExTax
        {
            get => GetValue(ref _exTax);
            set => SetValue(ref _exTax, value);
        }

        private double _exTax;

        public TaxCodeLink TaxCode
        {
            get => GetValue(ref _taxCode);
            set => SetValue(ref _taxCode, value);
        }

        private TaxCodeLink _taxCode;

        [NullEditor]
        public double TaxRate
        {
            get => GetValue(ref _taxRate);
            set => SetValue(ref _taxRate, value);
        }
        private double _taxRate;

        [CurrencyEditor]
        public double Tax
        {
            get => GetValue(ref _tax);
            set => SetValue(ref _tax, value);
        }

        private double _tax;

        [CurrencyEditor]
        public double IncTax
        {
            get => GetValue(ref _incTax);
            set => SetValue(ref _incTax, value);
        }

        private double _incTax;

        /// <summary>
        /// The GL code and cost centre are hidden from editing but, like ID and ReceivedDate,
        /// marked as required columns.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public PurchaseGLCodeLink PurchaseGL
        {
            get => GetValue(ref _purchaseGL);
            set => SetValue(ref _purchaseGL, value);
        }
        private PurchaseGLCodeLink _purchaseGL;

        [NullEditor]
        [RequiredColumn]
        public CostCentreLink CostCentre
        {
            get => GetValue(ref _costCentre);
            set => SetValue(ref _costCentre, value);
        }
        private CostCentreLink _costCentre;
    }
}
