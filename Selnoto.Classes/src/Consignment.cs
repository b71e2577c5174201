/*
 * Defines a consignment record: shipping dates, carrier, tax code and a set of costing amounts
 * that recalculate one another. Each property stores its value through GetValue/SetValue on a
 * private backing field and raises OnPropertyChanged with the old and new values, but only when
 * the value actually changes. DoPropertyChanged watches five costing names (ForeignCurrencyCost,
 * ExTax, TaxRate, Tax, IncTax) and rewrites the others from the one that changed. A per-instance
 * flag stops those rewrites from starting further rewrites. ConsignmentDocument joins consignments
 * to documents, and ConsignmentLink is the reference type that other records use to point at a
 * consignment.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Consignment entity, licensed under LogisticsLicense, with its editable fields grouped into a
    /// default group, "Shipping" and "Costing" by the EditorSequence attributes.
    /// </summary>
    [UserTracking(typeof(Delivery))]
    public class Consignment : Entity, IRemotable, IPersistent, ITaxable, ILicense<LogisticsLicense>
    {
        /// <summary>
        /// Backing fields are read and written only through GetValue and SetValue in the matching
        /// properties below. DateTime fields start at default(DateTime) until they are set.
        /// </summary>
        private String FNumber;
        private SupplierLink FSupplier;
        private String FDescription;
        private ConsignmentTypeLink FType;
        private PurchaseOrderCategoryLink FCategory;
        private DateTime FClosed;
        private String FOrigin;
        private PDFDocumentLink FBillOfLading;
        private DateTime FEstimatedDispatchDate;
        private DateTime FActualDispatchDate;
        private DateTime FEstimatedPortArrival;
        private DateTime FActualPortArrival;
        private DateTime FEstimatedDepotArrival;
        private DateTime FActualDepotArrival;
        private DateTime FEstimatedWarehouseArrival;
        private DateTime FActualWarehouseArrival;
        /// <summary>
        /// These six fields form the costing group. DoPropertyChanged keeps them consistent with
        /// each other, using the supplier currency's exchange rate and the tax code rate.
        /// </summary>
        private Double FForeignCurrencyCost;
        private double FExTax;
        private TaxCodeLink FTaxCode;
        private Double FTaxRate;
        private Double FTax;
        private Double FIncTax;
        private DateTime FLastReceived;
        private Int32 FUnreceivedItems;
        private BillLineLink FBillLine;
        private EmployeeLink FEmployee;
        private String FStatus;

        [TextBoxEditor, EditorSequence(1)]
        public String Number
        {
            get => GetValue<String>(ref FNumber);
            set
            {
                // String == compares by value, so setting the same text again returns early with
                // no notification. A change from null to "" still counts as a change.
                if (FNumber == value) return;
                // The old value is read through the getter, so "before" is whatever GetValue
                // reports rather than the raw field.
                var before = Number;
                SetValue(ref FNumber, value);
                // nameof keeps the reported name matched to the property. DoPropertyChanged
                // branches on these same nameof strings for the costing fields.
                OnPropertyChanged(nameof(Number), before, Number);
            }
        }

        
        [RequiredColumn, Caption("Carrier"), EditorSequence(2)]
        public SupplierLink Supplier
        {
            get => GetValue<SupplierLink>(ref FSupplier);
            set
            {
                // Link properties compare with static Equals(object, object), which handles a null
                // on either side before calling the instance Equals.
                if (Equals(FSupplier, value)) return;
                var before = Supplier;
                SetValue(ref FSupplier, value);
                OnPropertyChanged(nameof(Supplier), before, Supplier);
            }
        }

        [MemoEditor, EditorSequence(3)]
        public String Description
        {
            get => GetValue<String>(ref FDescription);
            set
            {
                if (FDescription == value) return;
                var before = Description;
                SetValue(ref FDescription, value);
                OnPropertyChanged(nameof(Description), before, Description);
            }
        }

        [EditorSequence(4)]
        public ConsignmentTypeLink Type
        {
            get => GetValue<ConsignmentTypeLink>(ref FType);
            set
            {
                if (Equals(FType, value)) return;
                var before = Type;
                SetValue(ref FType, value);
                OnPropertyChanged(nameof(Type), before, Type);
            }
        }

        [EditorSequence(5)]
        public PurchaseOrderCategoryLink Category
        {
            get => GetValue<PurchaseOrderCategoryLink>(ref FCategory);
            set
            {
                if (Equals(FCategory, value)) return;
                var before = Category;
                SetValue(ref FCategory, value);
                OnPropertyChanged(nameof(Category), before, Category);
            }
        }

        /// <summary>
        /// Timestamp recording when the consignment was closed. It stays at default(DateTime) until
        /// set.
        /// </summary>
        [TimestampEditor, EditorSequence(6)]
        public DateTime Closed
        {
            get => GetValue<DateTime>(ref FClosed);
            set
            {
                if (FClosed == value) return;
                var before = Closed;
                SetValue(ref FClosed, value);
                OnPropertyChanged(nameof(Closed), before, Closed);
            }
        }

        /// <summary>
        /// A group name in EditorSequence places the property in the "Shipping" group at the given
        /// position, while a bare number places it in the default group.
        /// </summary>
        [TextBoxEditor, EditorSequence("Shipping", 1)]
        public String Origin
        {
            get => GetValue<String>(ref FOrigin);
            set
            {
                if (FOrigin == value) return;
                var before = Origin;
                SetValue(ref FOrigin, value);
                OnPropertyChanged(nameof(Origin), before, Origin);
            }
        }

        [EditorSequence("Shipping", 2)]
        public PDFDocumentLink BillOfLading
        {
            get => GetValue<PDFDocumentLink>(ref FBillOfLading);
            set
            {
                if (Equals(FBillOfLading, value)) return;
                var before = BillOfLading;
                SetValue(ref FBillOfLading, value);
                OnPropertyChanged(nameof(BillOfLading), before, BillOfLading);
            }
        }

        /// <summary>
        /// Estimated and actual dates come in pairs for each leg: dispatch, port, depot and
        /// warehouse.
        /// </summary>
        [DateEditor, Caption("Est. Shipping Date"), EditorSequence("Shipping", 3)]
        public DateTime EstimatedDispatchDate
        {
            get => GetValue<DateTime>(ref FEstimatedDispatchDate);
            set
            {
                if (FEstimatedDispatchDate == value) return;
                var before = EstimatedDispatchDate;
                SetValue(ref FEstimatedDispatchDate, value);
                OnPropertyChanged(nameof(EstimatedDispatchDate), before, EstimatedDispatchDate);
            }
        }
        [DateEditor, Caption("Act. Shipping Date"), EditorSequence("Shipping", 4)]
        public DateTime ActualDispatchDate
        {
            get => GetValue<DateTime>(ref FActualDispatchDate);
            set
            {
                if (FActualDispatchDate == value) return;
                var before = ActualDispatchDate;
                SetValue(ref FActualDispatchDate, value);
                OnPropertyChanged(nameof(ActualDispatchDate), before, ActualDispatchDate);
            }
        }

        [DateEditor, Caption("Est. Port Arrival"), EditorSequence("Shipping", 5)]
        public DateTime EstimatedPortArrival
        {
            get => GetValue<DateTime>(ref FEstimatedPortArrival);
            set
            {
                if (FEstimatedPortArrival == value) return;
                var before = EstimatedPortArrival;
                SetValue(ref FEstimatedPortArrival, value);
                OnPropertyChanged(nameof(EstimatedPortArrival), before, EstimatedPortArrival);
            }
        }
        [DateEditor, Caption("Act. Port Arrival"), EditorSequence("Shipping", 6)]
        public DateTime ActualPortArrival
        {
            get => GetValue<DateTime>(ref FActualPortArrival);
            set
            {
                if (FActualPortArrival == value) return;
                var before = ActualPortArrival;
                SetValue(ref FActualPortArrival, value);
                OnPropertyChanged(nameof(ActualPortArrival), before, ActualPortArrival);
            }
        }

        [NullEditor, EditorSequence("Shipping", 7)]
        public DateTime EstimatedDepotArrival
        {
            get => GetValue<DateTime>(ref FEstimatedDepotArrival);
            set
            {
                if (FEstimatedDepotArrival == value) return;
                var before = EstimatedDepotArrival;
                SetValue(ref FEstimatedDepotArrival, value);
                OnPropertyChanged(nameof(EstimatedDepotArrival), before, EstimatedDepotArrival);
            }
        }
        [NullEditor, EditorSequence("Shipping", 8)]
        public DateTime ActualDepotArrival
        {
            get => GetValue<DateTime>(ref FActualDepotArrival);
            set
            {
                if (FActualDepotArrival == value) return;
                var before = ActualDepotArrival;
                SetValue(ref FActualDepotArrival, value);
                OnPropertyChanged(nameof(ActualDepotArrival), before, ActualDepotArrival);
            }
        }

        [DateEditor, Caption("Est. Warehouse Arrival"), EditorSequence("Shipping", 9)]
        public DateTime EstimatedWarehouseArrival
        {
            get => GetValue<DateTime>(ref FEstimatedWarehouseArrival);
            set
            {
                if (FEstimatedWarehouseArrival == value) return;
                var before = EstimatedWarehouseArrival;
                SetValue(ref FEstimatedWarehouseArrival, value);
                OnPropertyChanged(nameof(EstimatedWarehouseArrival), before, EstimatedWarehouseArrival);
            }
        }

        [DateEditor, Caption("Act. Warehouse Arrival"), EditorSequence("Shipping", 10)]
        public DateTime ActualWarehouseArrival
        {
            get => GetValue<DateTime>(ref FActualWarehouseArrival);
            set
            {
                if (FActualWarehouseArrival == value) return;
                var before = ActualWarehouseArrival;
                SetValue(ref FActualWarehouseArrival, value);
                OnPropertyChanged(nameof(ActualWarehouseArrival), before, ActualWarehouseArrival);
            }
        }

        /// <summary>
        /// Amount in the carrier's currency. Changing it recalculates ExTax, Tax and IncTax, but
        /// only when the supplier has a currency with a non-empty ID.
        /// </summary>
        [CurrencyEditor, EditorSequence("Costing", 1)]
        public Double ForeignCurrencyCost
        {
            get => GetValue<Double>(ref FForeignCurrencyCost);
            set
            {
                // Exact double comparison, so even a tiny rounding difference counts as a change
                // and triggers a recalculation.
                if (FForeignCurrencyCost == value) return;
                var before = ForeignCurrencyCost;
                SetValue(ref FForeignCurrencyCost, value);
                OnPropertyChanged(nameof(ForeignCurrencyCost), before, ForeignCurrencyCost);
            }
        }

        /// <summary>
        /// Hidden amount in local currency, summed in list summaries. Setting it directly converts
        /// it back to ForeignCurrencyCost and rebuilds Tax and IncTax.
        /// </summary>
        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Hidden), EditorSequence("Costing", 2)]
        public double ExTax
        {
            get => GetValue<double>(ref FExTax);
            set
            {
                if (FExTax == value) return;
                var before = ExTax;
                SetValue(ref FExTax, value);
                OnPropertyChanged(nameof(ExTax), before, ExTax);
            }
        }

        /// <summary>
        /// Required tax code. DoPropertyChanged reads TaxCode.Rate directly in the
        /// ForeignCurrencyCost, ExTax and IncTax branches.
        /// </summary>
        [RequiredColumn, EditorSequence("Costing", 3)]
        public TaxCodeLink TaxCode
        {
            get => GetValue<TaxCodeLink>(ref FTaxCode);
            set
            {
                if (Equals(FTaxCode, value)) return;
                var before = TaxCode;
                SetValue(ref FTaxCode, value);
                OnPropertyChanged(nameof(TaxCode), before, TaxCode);
            }
        }

        /// <summary>
        /// Read-only, hidden rate linked to TaxCode.Rate by the registration in the static
        /// constructor. When it changes, Tax and IncTax are recalculated from the current ExTax.
        /// </summary>
        [DoubleEditor(Visible = Visible.Hidden, Editable = Editable.Disabled), EditorSequence("Costing", 4)]
        public Double TaxRate
        {
            get => GetValue<Double>(ref FTaxRate);
            set
            {
                if (FTaxRate == value) return;
                var before = TaxRate;
                SetValue(ref FTaxRate, value);
                OnPropertyChanged(nameof(TaxRate), before, TaxRate);
            }
        }

        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Hidden), EditorSequence("Costing", 5)]
        public Double Tax
        {
            get => GetValue<Double>(ref FTax);
            set
            {
                if (FTax == value) return;
                var before = Tax;
                SetValue(ref FTax, value);
                OnPropertyChanged(nameof(Tax), before, Tax);
            }
        }

        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Hidden), EditorSequence("Costing", 6)]
        public Double IncTax
        {
            get => GetValue<Double>(ref FIncTax);
            set
            {
                if (FIncTax == value) return;
                var before = IncTax;
                SetValue(ref FIncTax, value);
                OnPropertyChanged(nameof(IncTax), before, IncTax);
            }
        }

        /// <summary>
        /// Filled by the ConsignmentLastReceived aggregate rather than by the user, so editing is
        /// disabled.
        /// </summary>
        [Aggregate(typeof(ConsignmentLastReceived)), TimestampEditor(Editable = Editable.Disabled)]
        public DateTime LastReceived
        {
            get => GetValue<DateTime>(ref FLastReceived);
            set
            {
                if (FLastReceived == value) return;
                var before = LastReceived;
                SetValue(ref FLastReceived, value);
                OnPropertyChanged(nameof(LastReceived), before, LastReceived);
            }
        }

        /// <summary>
        /// Count filled by the ConsignmentUnreceivedItems aggregate. It is optional to show and
        /// cannot be edited.
        /// </summary>
        [Aggregate(typeof(ConsignmentUnreceivedItems)), IntegerEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
        public Int32 UnreceivedItems
        {
            get => GetValue<Int32>(ref FUnreceivedItems);
            set
            {
                if (FUnreceivedItems == value) return;
                var before = UnreceivedItems;
                SetValue(ref FUnreceivedItems, value);
                OnPropertyChanged(nameof(UnreceivedItems), before, UnreceivedItems);
            }
        }

        /// <summary>
        /// Cascade delete relationship to a bill line, hidden from editing.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade), Editable(Editable.Hidden)]
        public BillLineLink BillLine
        {
            get => GetValue<BillLineLink>(ref FBillLine);
            set
            {
                if (Equals(FBillLine, value)) return;
                var before = BillLine;
                SetValue(ref FBillLine, value);
                OnPropertyChanged(nameof(BillLine), before, BillLine);
            }
        }

        [EntityRelationship(DeleteAction.Cascade), NullEditor]
        public EmployeeLink Employee
        {
            get => GetValue<EmployeeLink>(ref FEmployee);
            set
            {
                if (Equals(FEmployee, value)) return;
                var before = Employee;
                SetValue(ref FEmployee, value);
                OnPropertyChanged(nameof(Employee), before, Employee);
            }
        }

        /// <summary>
        /// Marked Obsolete with error set to true, so any code outside this member that references
        /// Status fails to compile.
        /// </summary>
        [NullEditor, Obsolete("Not In Use anymore?", true)]
        public String Status
        {
            get => GetValue<String>(ref FStatus);
            set
            {
                if (FStatus == value) return;
                var before = Status;
                SetValue(ref FStatus, value);
                OnPropertyChanged(nameof(Status), before, Status);
            }
        }

		/// <summary>
		/// Runs once per type, before the first use of Consignment. It registers TaxRate as linked
		/// to the Rate of the TaxCode link.
		/// </summary>
		static Consignment()
		{

			LinkedProperties.Register<Consignment, TaxCodeLink, double>(
				x => x.TaxCode, x => x.Rate, x => x.TaxRate);

        }

        /// <summary>
        /// Re-entrancy guard for DoPropertyChanged, kept per instance. It is set only while a
        /// costing recalculation is running.
        /// </summary>
        private bool bChanging;

		/// <summary>
		/// Keeps the costing amounts consistent. The property that just changed is treated as the
		/// source, and the other amounts are written through their setters. Names outside the five
		/// costing fields fall through to the base call unchanged.
		/// </summary>
		protected override void DoPropertyChanged(string name, object? before, object? after)
		{
			// A nested call made while a recalculation is running returns at once. Without this,
			// setting Tax inside the ExTax branch would start the Tax branch, which would set
			// IncTax, and so on round the loop.
			if (bChanging)
				return;
			try
			{
				bChanging = true;
				// The pattern match only succeeds for a boxed double, so a null or non-double
				// "after" value skips the branch.
				if (name.Equals(nameof(ForeignCurrencyCost)) && (after is double foreignCost))
				{
					// With no currency ID on the supplier's currency, nothing is recalculated from
					// the foreign cost, and ExTax, Tax and IncTax keep their old values.
					if (Supplier.Currency.ID != Guid.Empty)
					{
						// An exchange rate that IsEffectivelyEqual treats as zero is replaced by
						// 1, which avoids dividing by zero. Example: a foreign cost of 150 at rate
						// 1.5 gives ExTax 100, then with TaxCode.Rate 10, Tax becomes 10 and
						// IncTax 110.
						ExTax = foreignCost / (Supplier.Currency.ExchangeRate.IsEffectivelyEqual(0) ? 1 : Supplier.Currency.ExchangeRate);
						// Reads the ExTax property just set above and uses TaxCode.Rate rather
						// than the TaxRate field.
						Tax = ExTax * TaxCode.Rate / 100;
						IncTax = ExTax + Tax;
					}
				}
				else if (name.Equals(nameof(ExTax)) && (after is Double exTax)) {
					// Unlike the foreign-cost branch, there is no currency ID check here, and the
					// exchange rate multiplies instead of dividing. Example: ExTax 100 at rate 1.5
					// gives a foreign cost of 150, then with rate 10, Tax is 10 and IncTax is 110.
					ForeignCurrencyCost = exTax * (Supplier.Currency.ExchangeRate.IsEffectivelyEqual(0) ? 1 : Supplier.Currency.ExchangeRate);
					Tax = exTax * TaxCode.Rate / 100;
					IncTax = exTax + Tax;
				}
				else if (name.Equals(nameof(TaxRate)) && (after is Double taxRate)) {
					// Uses the new rate from the notification rather than TaxCode.Rate. Example:
					// ExTax 200 at rate 15 gives Tax 30 and IncTax 230.
					Tax = ExTax * taxRate / 100;
					IncTax = ExTax + Tax;
				}
				else if (name.Equals(nameof(Tax)) && (after is Double tax)) {
					// A manual Tax edit only moves IncTax. ExTax and the foreign cost stay as they
					// were.
					IncTax = ExTax + tax;
				}
				else if (name.Equals(nameof(IncTax)) && (after is Double incTax)) {
					// Splits a tax-inclusive amount back into its parts. Example: IncTax 110 with
					// rate 10 gives Tax 110 × 10 / 110 = 10, then ExTax 100, then a foreign cost
					// of 150 at exchange rate 1.5.
					Tax = incTax * TaxCode.Rate / (100 + TaxCode.Rate);
					ExTax = incTax - Tax;
					ForeignCurrencyCost = ExTax * (Supplier.Currency.ExchangeRate.IsEffectivelyEqual(0) ? 1 : Supplier.Currency.ExchangeRate);
				}
			} finally {
				// Cleared in finally, so an exception from a setter or calculation does not leave
				// later changes permanently ignored.
				bChanging = false;
			}
			// Reached only by the outer, non-nested call, after the guard is cleared, and runs for
			// every property name, costing or not.
			base.DoPropertyChanged(name, before, after);

        }

    }

    /// <summary>
    /// Join record linking a consignment to a document. Viewing is gated by
    /// CanView&lt;Consignment&gt;, while editing and deleting are both gated by
    /// CanEdit&lt;Consignment&gt;. The empty body means all behaviour comes from EntityDocument and
    /// the attributes.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Consignment>), 
                    CanEdit = typeof(CanEdit<Consignment>),
                    CanDelete = typeof(CanEdit<Consignment>))]
    [UserTracking(typeof(Consignment))]
    public class ConsignmentDocument : EntityDocument<ConsignmentLink>, IManyToMany<Consignment, Document>, ILicense<LogisticsLicense>
    {
    }

    /// <summary>
    /// Reference to a Consignment by ID, carrying a few of its fields (number, description,
    /// warehouse arrival, status and the ex/inc tax amounts) for display. These fields cannot be
    /// edited here.
    /// </summary>
    public class ConsignmentLink : EntityLink<Consignment>
    {
        private Guid FID;
        private String FNumber;
        private String FDescription;
        private DateTime FEstimatedWarehouseArrival;
        private String FStatus;
        private Double FExTax;
        private Double FIncTax;

        /// <summary>
        /// Overrides the base ID so it can use a lookup editor that picks from Consignment records.
        /// It uses the same change-only setter pattern as the entity.
        /// </summary>
        [LookupEditor(typeof(Consignment))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref FID);
            set
            {
                if (FID == value) return;
                var before = ID;
                SetValue(ref FID, value);
                OnPropertyChanged(nameof(ID), before, ID);
            }
        }

        [IntegerEditor(Editable = Editable.Disabled)]
        public String Number
        {
            get => GetValue<String>(ref FNumber);
            set
            {
                if (FNumber == value) return;
                var before = Number;
                SetValue(ref FNumber, value);
                OnPropertyChanged(nameof(Number), before, Number);
            }
        }
        /// <summary>
        /// Read-only display fields follow the same setter pattern. Each notifies only on an actual
        /// value change.
        /// </summary>
        [TextBoxEditor(Editable = Editable.Disabled)]
        public String Description
        {
            get => GetValue<String>(ref FDescription);
            set
            {
                if (FDescription == value) return;
                var before = Description;
                SetValue(ref FDescription, value);
                OnPropertyChanged(nameof(Description), before, Description);
            }
        }

        [DateEditor(Editable = Editable.Disabled)]
        public DateTime EstimatedWarehouseArrival
        {
            get => GetValue<DateTime>(ref FEstimatedWarehouseArrival);
            set
            {
                if (FEstimatedWarehouseArrival == value) return;
                var before = EstimatedWarehouseArrival;
                SetValue(ref FEstimatedWarehouseArrival, value);
                OnPropertyChanged(nameof(EstimatedWarehouseArrival), before, EstimatedWarehouseArrival);
            }
        }

        [TextBoxEditor(Editable = Editable.Disabled)]
        public String Status
        {
            get => GetValue<String>(ref FStatus);
            set
            {
                if (FStatus == value) return;
                var before = Status;
                SetValue(ref FStatus, value);
                OnPropertyChanged(nameof(Status), before, Status);
            }
        }

        /// <summary>
        /// ExTax and IncTax carry no editor attributes, unlike the other link fields, and use exact
        /// double comparison to detect a change.
        /// </summary>
        public Double ExTax
        {
            get => GetValue<Double>(ref FExTax);
            set
            {
                if (FExTax == value) return;
                var before = ExTax;
                SetValue(ref FExTax, value);
                OnPropertyChanged(nameof(ExTax), before, ExTax);
            }
        }

        public Double IncTax
        {
            get => GetValue<Double>(ref FIncTax);
            set
            {
                if (FIncTax == value) return;
                var before = IncTax;
                SetValue(ref FIncTax, value);
                OnPropertyChanged(nameof(IncTax), before, IncTax);
            }
        }
    }
}
