/*
 * Defines one line of a job requisition: the product, style, dimensions and quantity a job needs,
 * plus its cost, supplier, dates and a problem record. Most stock figures are not entered by hand.
 * Nested formula generators compute them by summing stock movements, purchase order allocations
 * and picking list items linked back to this line, and Status is then derived from those figures.
 * Every property setter follows one pattern: return on an equal value, read the old value, store
 * the new one, then raise a change notification carrying both values. The static UpdateCosts
 * method sets UnitCost for a batch of lines from supplier prices, discounts or product instances.
 * It can reuse arrays cached in a JRICostData object between calls.
 */
using ObmeLor.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// View rights follow view rights on the parent JobRequisition, while both editing and deleting
    /// a line need edit rights on that requisition; user tracking is recorded against the Job type.
    /// </summary>
    [Caption("Items")]
    [UserTracking(typeof(Job))]
    [EntitySecurity(CanView = typeof(CanView<JobRequisition>), CanEdit = typeof(CanEdit<JobRequisition>), CanDelete = typeof(CanEdit<JobRequisition>))]
    public class JobRequisitionItem : StockEntity, IRemotable, IPersistent, IOneToMany<JobRequisition>, ILicense<ProjectManagementLicense>, IJobMaterial, ISequenceable, IIssues, IJobRequisitionItem, IEntity, IProblems<ManagedProblem>, IProblems
    {
        

        /// <summary>
        /// Backing field for Job; the setter compares against the raw field but stores through
        /// SetValue, and the getter reads through GetValue, the same arrangement used by every
        /// property here.
        /// </summary>
        private JobLink cji;
        /// <summary>
        /// The Job link uses DeleteAction.Cascade, as does Requisition, whereas Product and
        /// PurchaseOrderItem use DeleteAction.SetNull.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [Editable(Editable.Hidden)]
        public JobLink Job
        {
            get
            {
                return GetValue(ref cji);
            }
            set
            {
                // The early return stops an unchanged value from raising a property-changed
                // notification; the same guard appears in every setter, with == for numbers and
                // enums, string.Equals for text and DateTime.Equals for dates.
                if (Equals(cji, value))
                {
                    return;
                }
                // The old value is read through the getter before SetValue so the notification
                // below can report both the previous and the new link.
                var oldValue = Job;
                SetValue(ref cji, value);
                OnPropertyChanged(nameof(Job), oldValue, Job);
            }
        }

        /// <summary>
        /// Link to the requisition this line sits on; it shares the cascade delete action with Job
        /// and is hidden from editors.
        /// </summary>
        private JobRequisitionLink cjj;
        [EntityRelationship(DeleteAction.Cascade)]
        [Editable(Editable.Hidden)]
        public JobRequisitionLink Requisition
        {
            get
            {
                return GetValue(ref cjj);
            }
            set
            {
                if (Equals(cjj, value))
                {
                    return;
                }
                var oldValue = Requisition;
                SetValue(ref cjj, value);
                OnPropertyChanged(nameof(Requisition), oldValue, Requisition);
            }
        }

        /// <summary>
        /// Overrides the Product declared on StockEntity. Product.ID is the key UpdateCosts uses to
        /// gather supplier products and instances, and OnOrderFormula and GeneralOrderFormula match
        /// purchase order items on it.
        /// </summary>
        private ProductLink cjk;
        [EntityRelationship(DeleteAction.SetNull)]
        [EditorSequence(1)]
        [RequiredColumn]
        override public ProductLink Product
        {
            get
            {
                return GetValue(ref cjk);
            }
            set
            {
                if (Equals(cjk, value))
                {
                    return;
                }
                var oldValue = Product;
                SetValue(ref cjk, value);
                OnPropertyChanged(nameof(Product), oldValue, Product);
            }
        }

        /// <summary>
        /// Style is matched by ID in UpdateCosts, AllocatedFormula and IssuedFormula, so two lines
        /// for the same product but different styles are costed and counted separately there.
        /// </summary>
        private ProductStyleLink cjl;
        [EditorSequence(2)]
        [RequiredColumn]
        public ProductStyleLink Style
        {
            get
            {
                return GetValue(ref cjl);
            }
            set
            {
                if (Equals(cjl, value))
                {
                    return;
                }
                var oldValue = Style;
                SetValue(ref cjl, value);
                OnPropertyChanged(nameof(Style), oldValue, Style);
            }
        }

        /// <summary>
        /// Runs once before the type is first used. The first three registrations link the Style
        /// ID, Code and Description of this line to the style of the product's default instance,
        /// and the fourth links UnitCost to that instance's NettCost.
        /// </summary>
        static JobRequisitionItem()
        {
            LinkedProperties.Register<JobRequisitionItem, ProductStyleLink, Guid>(x => x.Product.DefaultInstance.Style, x => x.ID, x => x.Style.ID);
            LinkedProperties.Register<JobRequisitionItem, ProductStyleLink, String>(x => x.Product.DefaultInstance.Style, x => x.Code, x => x.Style.Code);
            LinkedProperties.Register<JobRequisitionItem, ProductStyleLink, string>(x => x.Product.DefaultInstance.Style, x => x.Description, x => x.Style.Description);
            LinkedProperties.Register<JobRequisitionItem, ProductInstanceLink, double>(x => x.Product.DefaultInstance, x => x.NettCost, x => x.UnitCost);
            // The stock dimension links are registered through the shared helper with this type as
            // the generic argument.
            LinkStockDimensions<JobRequisitionItem>();
        }

        /// <summary>
        /// The second Obsolete argument is true, so code outside this property that reads or writes
        /// UnitSize fails to compile; the NullEditor keeps it off screens, and Dimensions takes its
        /// place.
        /// </summary>
        private double cjm;
        [Obsolete("Replaced with Dimensions", true)]
        [NullEditor]
        public double UnitSize
        {
            get
            {
                return GetValue(ref cjm);
            }
            set
            {
                if (cjm == value)
                {
                    return;
                }
                var oldValue = UnitSize;
                SetValue(ref cjm, value);
                OnPropertyChanged(nameof(UnitSize), oldValue, UnitSize);
            }
        }

        /// <summary>
        /// Overrides the StockEntity Dimensions. Dimensions.Value is the multiplier for TotalQty,
        /// TotalIssued and TotalAllocated, and it is the divisor that converts raw quantities
        /// whenever Dimensions.Unit.Conversion is not empty.
        /// </summary>
        private StockDimensions cjn;
        [EditorSequence(3)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions
        {
            get
            {
                return GetValue(ref cjn);
            }
            set
            {
                if (Equals(cjn, value))
                {
                    return;
                }
                var oldValue = Dimensions;
                SetValue(ref cjn, value);
                OnPropertyChanged(nameof(Dimensions), oldValue, Dimensions);
            }
        }

        /// <summary>
        /// Required quantity of this line; StatusFormula compares Issued, Issued plus Allocated,
        /// and InStock plus Issued against it.
        /// </summary>
        private double cjo;
        [EditorSequence(4)]
        [RequiredColumn]
        public double Qty
        {
            get
            {
                return GetValue(ref cjo);
            }
            set
            {
                if (cjo == value)
                {
                    return;
                }
                var oldValue = Qty;
                SetValue(ref cjo, value);
                OnPropertyChanged(nameof(Qty), oldValue, Qty);
            }
        }

        /// <summary>
        /// Hidden computed value: Qty multiplied by Dimensions.Value, so Qty 4 with a Value of 2.5
        /// gives 10.
        /// </summary>
        private double cjp;
        [DoubleEditor(Editable = Editable.Hidden)]
        [ComplexFormula(typeof(TotalQtyFormula))]
        public double TotalQty
        {
            get
            {
                return GetValue(ref cjp);
            }
            set
            {
                if (cjp == value)
                {
                    return;
                }
                var oldValue = TotalQty;
                SetValue(ref cjp, value);
                OnPropertyChanged(nameof(TotalQty), oldValue, TotalQty);
            }
        }

        /// <summary>
        /// Set for batches of lines by UpdateCosts, and registered in the static constructor as
        /// linked to the NettCost of the product's default instance.
        /// </summary>
        private double cjq;
        [EditorSequence(5)]
        public double UnitCost
        {
            get
            {
                return GetValue(ref cjq);
            }
            set
            {
                if (cjq == value)
                {
                    return;
                }
                var oldValue = UnitCost;
                SetValue(ref cjq, value);
                OnPropertyChanged(nameof(UnitCost), oldValue, UnitCost);
            }
        }

        /// <summary>
        /// Currency value whose editor summary is a sum across rows.
        /// </summary>
        private double cjr;
        [EditorSequence(6)]
        [CurrencyEditor(Summary = Summary.Sum)]
        public double TotalCost
        {
            get
            {
                return GetValue(ref cjr);
            }
            set
            {
                if (cjr == value)
                {
                    return;
                }
                var oldValue = TotalCost;
                SetValue(ref cjr, value);
                OnPropertyChanged(nameof(TotalCost), oldValue, TotalCost);
            }
        }

        private string cjs;
        [EditorSequence(7)]
        [MemoEditor]
        public string Notes
        {
            get
            {
                return GetValue(ref cjs);
            }
            set
            {
                if (string.Equals(cjs, value))
                {
                    return;
                }
                var oldValue = Notes;
                SetValue(ref cjs, value);
                OnPropertyChanged(nameof(Notes), oldValue, Notes);
            }
        }

        /// <summary>
        /// Supplier.ID is part of every supplier product match in UpdateCosts. Supplier products of
        /// all suppliers are cached, so after the supplier changes, a further call with the same
        /// data object can reprice the line without a new query.
        /// </summary>
        private SupplierLink cjt;
        [EditorSequence(8)]
        public SupplierLink Supplier
        {
            get
            {
                return GetValue(ref cjt);
            }
            set
            {
                if (Equals(cjt, value))
                {
                    return;
                }
                var oldValue = Supplier;
                SetValue(ref cjt, value);
                OnPropertyChanged(nameof(Supplier), oldValue, Supplier);
            }
        }

        /// <summary>
        /// Computed by StatusFormula from Cancelled, Archived, Issued, Allocated, InStock and Qty.
        /// </summary>
        private JobRequisitionItemStatus cju;
        [ComplexFormula(typeof(StatusFormula))]
        [EditorSequence(8)]
        public JobRequisitionItemStatus Status
        {
            get
            {
                return GetValue(ref cju);
            }
            set
            {
                if (cju == value)
                {
                    return;
                }
                var oldValue = Status;
                SetValue(ref cju, value);
                OnPropertyChanged(nameof(Status), oldValue, Status);
            }
        }

        /// <summary>
        /// Read-only in editors; computed by InStockFormula from stock movements linked to this
        /// line.
        /// </summary>
        private double cjv;
        [ComplexFormula(typeof(InStockFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(10)]
        public double InStock
        {
            get
            {
                return GetValue(ref cjv);
            }
            set
            {
                if (cjv == value)
                {
                    return;
                }
                var oldValue = InStock;
                SetValue(ref cjv, value);
                OnPropertyChanged(nameof(InStock), oldValue, InStock);
            }
        }

        /// <summary>
        /// Unreceived purchase order allocations for this line on its own product, computed by
        /// OnOrderFormula.
        /// </summary>
        private double cjw;
        [ComplexFormula(typeof(OnOrderFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(11)]
        public double OnOrder
        {
            get
            {
                return GetValue(ref cjw);
            }
            set
            {
                if (cjw == value)
                {
                    return;
                }
                var oldValue = OnOrder;
                SetValue(ref cjw, value);
                OnPropertyChanged(nameof(OnOrder), oldValue, OnOrder);
            }
        }

        /// <summary>
        /// Hidden computed figure from GeneralOrderFormula: unreceived order quantity for this
        /// product that is tied to no job.
        /// </summary>
        private double cjx;
        [ComplexFormula(typeof(GeneralOrderFormula))]
        [DoubleEditor(Editable = Editable.Hidden)]
        public double GeneralOrder
        {
            get
            {
                return GetValue(ref cjx);
            }
            set
            {
                if (cjx == value)
                {
                    return;
                }
                var oldValue = GeneralOrder;
                SetValue(ref cjx, value);
                OnPropertyChanged(nameof(GeneralOrder), oldValue, GeneralOrder);
            }
        }

        /// <summary>
        /// Unreceived allocations for this line on any product; shown in editors but not editable.
        /// </summary>
        private double cjy;
        [ComplexFormula(typeof(TotalOrdersFormula))]
        [DoubleEditor(Editable = Editable.Disabled, Visible = Visible.Visible)]
        [EditorSequence(12)]
        public double TotalOrders
        {
            get
            {
                return GetValue(ref cjy);
            }
            set
            {
                if (cjy == value)
                {
                    return;
                }
                var oldValue = TotalOrders;
                SetValue(ref cjy, value);
                OnPropertyChanged(nameof(TotalOrders), oldValue, TotalOrders);
            }
        }

        /// <summary>
        /// Computed by TreatmentRequiredFormula from InStock, Allocated, TotalOrders and OnOrder.
        /// </summary>
        private double cjz;
        [ComplexFormula(typeof(TreatmentRequiredFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(13)]
        public double TreatmentRequired
        {
            get
            {
                return GetValue(ref cjz);
            }
            set
            {
                if (cjz == value)
                {
                    return;
                }
                var oldValue = TreatmentRequired;
                SetValue(ref cjz, value);
                OnPropertyChanged(nameof(TreatmentRequired), oldValue, TreatmentRequired);
            }
        }

        /// <summary>
        /// TotalOrders minus OnOrder, from TreatmentOnOrderFormula.
        /// </summary>
        private double cka;
        [ComplexFormula(typeof(TreatmentOnOrderFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(14)]
        public double TreatmentOnOrder
        {
            get
            {
                return GetValue(ref cka);
            }
            set
            {
                if (cka == value)
                {
                    return;
                }
                var oldValue = TreatmentOnOrder;
                SetValue(ref cka, value);
                OnPropertyChanged(nameof(TreatmentOnOrder), oldValue, TreatmentOnOrder);
            }
        }

        /// <summary>
        /// Computed by AllocatedFormula; it is also an input to StatusFormula,
        /// TreatmentRequiredFormula and TotalAllocated.
        /// </summary>
        private double ckb;
        [ComplexFormula(typeof(AllocatedFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(15)]
        public double Allocated
        {
            get
            {
                return GetValue(ref ckb);
            }
            set
            {
                if (ckb == value)
                {
                    return;
                }
                var oldValue = Allocated;
                SetValue(ref ckb, value);
                OnPropertyChanged(nameof(Allocated), oldValue, Allocated);
            }
        }

        /// <summary>
        /// Picking list quantity for this line on lists whose stock has not yet been updated, from
        /// PickRequestedFormula.
        /// </summary>
        private double ckc;
        [ComplexFormula(typeof(PickRequestedFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(16)]
        public double PickRequested
        {
            get
            {
                return GetValue(ref ckc);
            }
            set
            {
                if (ckc == value)
                {
                    return;
                }
                var oldValue = PickRequested;
                SetValue(ref ckc, value);
                OnPropertyChanged(nameof(PickRequested), oldValue, PickRequested);
            }
        }

        /// <summary>
        /// Issue-type stock movements for this line and style, from IssuedFormula; StatusFormula
        /// uses it in three of its quantity tests.
        /// </summary>
        private double ckd;
        [ComplexFormula(typeof(IssuedFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(17)]
        public double Issued
        {
            get
            {
                return GetValue(ref ckd);
            }
            set
            {
                if (ckd == value)
                {
                    return;
                }
                var oldValue = Issued;
                SetValue(ref ckd, value);
                OnPropertyChanged(nameof(Issued), oldValue, Issued);
            }
        }

        /// <summary>
        /// Hidden: Issued multiplied by Dimensions.Value.
        /// </summary>
        private double cke;
        [DoubleEditor(Editable = Editable.Hidden)]
        [ComplexFormula(typeof(TotalIssuedFormula))]
        public double TotalIssued
        {
            get
            {
                return GetValue(ref cke);
            }
            set
            {
                if (cke == value)
                {
                    return;
                }
                var oldValue = TotalIssued;
                SetValue(ref cke, value);
                OnPropertyChanged(nameof(TotalIssued), oldValue, TotalIssued);
            }
        }

        /// <summary>
        /// Hidden: Allocated multiplied by Dimensions.Value.
        /// </summary>
        private double ckf;
        [DoubleEditor(Editable = Editable.Hidden)]
        [ComplexFormula(typeof(TotalAllocatedFormula))]
        public double TotalAllocated
        {
            get
            {
                return GetValue(ref ckf);
            }
            set
            {
                if (ckf == value)
                {
                    return;
                }
                var oldValue = TotalAllocated;
                SetValue(ref ckf, value);
                OnPropertyChanged(nameof(TotalAllocated), oldValue, TotalAllocated);
            }
        }

        /// <summary>
        /// Obsolete without the error flag, so existing references still compile, with a warning.
        /// JobRequisitionItemPurchaseOrderItem replaces it. The link uses SetNull on deletion and
        /// has no editor.
        /// </summary>
        private PurchaseOrderItemLink ckg;
        [EntityRelationship(DeleteAction.SetNull)]
        [RequiredColumn]
        [Obsolete("Replaced with JobRequisitionItemPurchaseOrderItem")]
        [NullEditor]
        public PurchaseOrderItemLink PurchaseOrderItem
        {
            get
            {
                return GetValue(ref ckg);
            }
            set
            {
                if (Equals(ckg, value))
                {
                    return;
                }
                var oldValue = PurchaseOrderItem;
                SetValue(ref ckg, value);
                OnPropertyChanged(nameof(PurchaseOrderItem), oldValue, PurchaseOrderItem);
            }
        }

        /// <summary>
        /// Hidden text computed by concatenating the purchase order numbers of allocations for this
        /// line.
        /// </summary>
        private string ckh;
        [TextBoxEditor(Editable = Editable.Hidden)]
        [ComplexFormula(typeof(PurchaseOrderNumbersFormula))]
        public string PurchaseOrderNumbers
        {
            get
            {
                return GetValue(ref ckh);
            }
            set
            {
                if (string.Equals(ckh, value))
                {
                    return;
                }
                var oldValue = PurchaseOrderNumbers;
                SetValue(ref ckh, value);
                OnPropertyChanged(nameof(PurchaseOrderNumbers), oldValue, PurchaseOrderNumbers);
            }
        }

        /// <summary>
        /// DateTime.MinValue means not cancelled; any other value makes StatusFormula return
        /// Cancelled before any other test.
        /// </summary>
        private DateTime cki;
        [RequiredColumn]
        [EditorSequence(18)]
        public DateTime Cancelled
        {
            get
            {
                return GetValue(ref cki);
            }
            set
            {
                if (DateTime.Equals(cki, value))
                {
                    return;
                }
                var oldValue = Cancelled;
                SetValue(ref cki, value);
                OnPropertyChanged(nameof(Cancelled), oldValue, Cancelled);
            }
        }

        /// <summary>
        /// DateTime.MinValue means not archived; a set Archived date gives status Archived unless
        /// Cancelled is also set, in which case Cancelled wins.
        /// </summary>
        private DateTime ckj;
        [RequiredColumn]
        [EditorSequence(19)]
        public DateTime Archived
        {
            get
            {
                return GetValue(ref ckj);
            }
            set
            {
                if (DateTime.Equals(ckj, value))
                {
                    return;
                }
                var oldValue = Archived;
                SetValue(ref ckj, value);
                OnPropertyChanged(nameof(Archived), oldValue, Archived);
            }
        }

        /// <summary>
        /// Obsolete, hidden date; it starts at DateTime.MinValue here and the constructor sets it
        /// to that value again.
        /// </summary>
        private DateTime ckk = DateTime.MinValue;
        [Obsolete("Replaced with JobRequisitionItemPurchaseOrderItem")]
        [RequiredColumn]
        [NullEditor]
        public DateTime Ordered
        {
            get
            {
                return GetValue(ref ckk);
            }
            set
            {
                if (DateTime.Equals(ckk, value))
                {
                    return;
                }
                var oldValue = Ordered;
                SetValue(ref ckk, value);
                OnPropertyChanged(nameof(Ordered), oldValue, Ordered);
            }
        }

        /// <summary>
        /// Date by which an order is required; it starts at DateTime.MinValue.
        /// </summary>
        private DateTime ckl = DateTime.MinValue;
        [RequiredColumn]
        [EditorSequence(20)]
        public DateTime OrderRequired
        {
            get
            {
                return GetValue(ref ckl);
            }
            set
            {
                if (DateTime.Equals(ckl, value))
                {
                    return;
                }
                var oldValue = OrderRequired;
                SetValue(ref ckl, value);
                OnPropertyChanged(nameof(OrderRequired), oldValue, OrderRequired);
            }
        }

        /// <summary>
        /// Obsolete as an error in favour of Problem, so code that uses Issues no longer compiles.
        /// </summary>
        private string ckm;
        [Obsolete("Replaced with Problem", true)]
        [NullEditor]
        public string Issues
        {
            get
            {
                return GetValue(ref ckm);
            }
            set
            {
                if (string.Equals(ckm, value))
                {
                    return;
                }
                var oldValue = Issues;
                SetValue(ref ckm, value);
                OnPropertyChanged(nameof(Issues), oldValue, Issues);
            }
        }

        /// <summary>
        /// Problem record for this line, listed first in the Issues editor group.
        /// </summary>
        private ManagedProblem ckn;
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem
        {
            get
            {
                return GetValue(ref ckn);
            }
            set
            {
                if (Equals(ckn, value))
                {
                    return;
                }
                var oldValue = Problem;
                SetValue(ref ckn, value);
                OnPropertyChanged(nameof(Problem), oldValue, Problem);
            }
        }

        /// <summary>
        /// Multiplies Qty by Dimensions.Value; see TotalQty for a worked value.
        /// </summary>
        private class TotalQtyFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => Formula(FormulaOperator.Multiply,
                    Property(x => x.Qty),
                    Property(x => x.Dimensions.Value)
                );
        }

        /// <summary>
        /// Tests run in order and the first match wins. A set Cancelled date gives Cancelled, then
        /// a set Archived date gives Archived, then Issued &gt;= Qty gives Issued, then Issued +
        /// Allocated &gt;= Qty gives Allocated, then InStock + Issued &gt;= Qty gives Treatment,
        /// and otherwise Stock. Take Qty 10, Issued 3, Allocated 4 and InStock 8: 3 and 7 fall
        /// short, while 11 reaches 10, so the status is Treatment. Reordering the branches changes
        /// which status wins when several hold.
        /// </summary>
        private class StatusFormula : ComplexFormulaGenerator<JobRequisitionItem, JobRequisitionItemStatus>
        {
            public override IComplexFormulaNode<JobRequisitionItem, JobRequisitionItemStatus> GetFormula()
                => If<DateTime>(x => x.Property(x => x.Cancelled), Condition.NotEqual, x => x.Constant(DateTime.MinValue), DateTime.MinValue)
                        .Then(Constant(JobRequisitionItemStatus.Cancelled))
                        .Else(
                            If<DateTime>(x => x.Property(x => x.Archived), Condition.NotEqual, x => x.Constant(DateTime.MinValue), DateTime.MinValue)
                                .Then(Constant(JobRequisitionItemStatus.Archived))
                                .Else(
                                    If<double>(x => x.Property(x => x.Issued), Condition.GreaterThanOrEqual, x => x.Property(x => x.Qty))
                                        .Then(Constant(JobRequisitionItemStatus.Issued))
                                        .Else(
                                            If<double>(x => x.Formula(FormulaOperator.Add, x.Property(x => x.Issued), x.Property(x => x.Allocated)), Condition.GreaterThanOrEqual, x => x.Property(x => x.Qty))
                                                .Then(Constant(JobRequisitionItemStatus.Allocated))
                                                .Else(
                                                    If<double>(x => x.Formula(FormulaOperator.Add, x.Property(x => x.InStock), x.Property(x => x.Issued)), Condition.GreaterThanOrEqual, x => x.Property(x => x.Qty))
                                                        .Then(Constant(JobRequisitionItemStatus.Treatment))
                                                        .Else(Constant(JobRequisitionItemStatus.Stock))
                                                )
                                        )
                                )
                        );
        }


        /// <summary>
        /// When Dimensions.Unit.Conversion is empty, it sums Units over all stock movements whose
        /// JobRequisitionItem.ID equals this line's ID, with no filter. Otherwise it sums their Qty
        /// and divides by Dimensions.Value, so movements totalling 12 with a Value of 3 give 4 in
        /// stock.
        /// </summary>
        private class InStockFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => If<string>(x => x.Property(x => x.Dimensions.Unit.Conversion), Condition.Equals, x => x.Constant(""), "")
                    .Then(
                        Aggregate<StockMovement>(AggregateCalculation.Sum, x=>x.Property(x=>x.Units), null)
                          .WithLink(x=>x.JobRequisitionItem.ID, x=>x.ID)
                    )
                    .Else(
                        Formula(FormulaOperator.Divide, 
                            Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(x=>x.Qty), null)
                                .WithLink(x => x.JobRequisitionItem.ID, x => x.ID), 
                            Property(x=>x.Dimensions.Value)
                       )
                    );
        }


        /// <summary>
        /// Sums Quantity over purchase order item allocations whose item has a null ReceivedDate.
        /// Each must link to this line by JobRequisitionItem.ID and also by the item's Product.ID
        /// matching this line's product. As in the other quantity formulas, an empty
        /// Unit.Conversion keeps the sum as is, and any other conversion divides it by
        /// Dimensions.Value.
        /// </summary>
        private class OnOrderFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => If<string>(x => x.Property(x => x.Dimensions.Unit.Conversion), Condition.Equals, x => x.Constant(""), "")
                    .Then(
                        Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Sum, x=>x.Property(x=>x.Quantity), Filter<PurchaseOrderItemAllocation>.Where(x=>x.Item.ReceivedDate).IsEqualTo<PurchaseOrderItemAllocation, DateTime>(null))
                            .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)                            
                            .WithLink(x=>x.Item.Product.ID, x=>x.Product.ID)
                    )
                    .Else(
                        Formula(FormulaOperator.Divide,
                            Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Sum, x => x.Property(x => x.Quantity), Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ReceivedDate).IsEqualTo<PurchaseOrderItemAllocation, DateTime>(null))
                                .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)
                                .WithLink(x => x.Item.Product.ID, x => x.Product.ID),
                            Property(x => x.Dimensions.Value)
                       )
                    );
            
        }

        /// <summary>
        /// Adds two parts. The first sums Unallocated over unreceived purchase order items with an
        /// empty Job.ID for the same product, and is never divided. The second sums Quantity over
        /// unreceived allocations with both an empty Job.ID and an empty JobRequisitionItem.ID for
        /// the same product. That part is divided by Dimensions.Value only when Unit.Conversion is
        /// not empty. Unallocated 20 and allocations of 12, with a Value of 4 and a conversion,
        /// give 20 + 3 = 23.
        /// </summary>
        private class GeneralOrderFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => Formula(FormulaOperator.Add,
                    Aggregate<PurchaseOrderItem>(AggregateCalculation.Sum, 
                        x=>x.Property(x=>x.Unallocated), 
                        Filter<PurchaseOrderItem>.Where(x=>x.ReceivedDate).IsEqualTo<PurchaseOrderItem, DateTime>(null)
                            .And(x=>x.Job.ID).IsEqualTo<PurchaseOrderItem, Guid>(Guid.Empty))
                        .WithLink(x=>x.Product.ID, x=>x.Product.ID),
                    If<string>(x => x.Property(x => x.Dimensions.Unit.Conversion), Condition.Equals, x => x.Constant(""), "")
                        .Then(
                            Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Sum, 
                                x=>x.Property(c=>c.Quantity), 
                                Filter<PurchaseOrderItemAllocation>.Where(x=>x.Item.ReceivedDate).IsEqualTo<PurchaseOrderItemAllocation, DateTime>(null)
                                    .And(x=>x.Job.ID).IsEqualTo<PurchaseOrderItemAllocation, Guid>(Guid.Empty)
                                    .And(x=>x.JobRequisitionItem.ID).IsEqualTo<PurchaseOrderItemAllocation, Guid>(Guid.Empty))
                                .WithLink(x => x.Item.Product.ID, x => x.Product.ID)
                        )
                        .Else(
                            Formula(FormulaOperator.Divide,
                                Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Sum, 
                                    x => x.Property(c => c.Quantity), 
                                    Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ReceivedDate).IsEqualTo<PurchaseOrderItemAllocation, DateTime>(null)
                                        .And(x => x.Job.ID).IsEqualTo<PurchaseOrderItemAllocation, Guid>(Guid.Empty)
                                        .And(x=>x.JobRequisitionItem.ID).IsEqualTo<PurchaseOrderItemAllocation, Guid>(Guid.Empty))
                                    .WithLink(x => x.Item.Product.ID, x => x.Product.ID),
                                Property(x => x.Dimensions.Value)
                           )
                        )
                );


        }
        


        /// <summary>
        /// Same unreceived-allocation sum as OnOrderFormula but linked only by
        /// JobRequisitionItem.ID, without the product match, so it also counts allocations for this
        /// line made on other products.
        /// </summary>
        private class TotalOrdersFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => If<string>(x => x.Property(x => x.Dimensions.Unit.Conversion), Condition.Equals, x => x.Constant(""), "")
                    .Then(
                        Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Sum, 
                            x => x.Property(x => x.Quantity), 
                            Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ReceivedDate).IsEqualTo<PurchaseOrderItemAllocation, DateTime>(null))
                            .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)
                    )
                    .Else(
                        Formula(FormulaOperator.Divide,
                            Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Sum, 
                                x => x.Property(x => x.Quantity), 
                                Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ReceivedDate).IsEqualTo<PurchaseOrderItemAllocation, DateTime>(null))
                                .WithLink(x => x.JobRequisitionItem.ID, x => x.ID),
                            Property(x => x.Dimensions.Value)
                       )
                    );
        }

        /// <summary>
        /// Subtract receives three operands here: InStock, Allocated, and TotalOrders minus
        /// OnOrder. Applied in operand order, InStock 10, Allocated 4, TotalOrders 6 and OnOrder 5
        /// give 10 - 4 - 1 = 5.
        /// </summary>
        private class TreatmentRequiredFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => Formula(FormulaOperator.Subtract, Property(x => x.InStock), Property(x => x.Allocated), Formula(FormulaOperator.Subtract, Property(x => x.TotalOrders), Property(x => x.OnOrder)));
        }

        /// <summary>
        /// Both operands share the unreceived filter and the dimension scaling. OnOrder adds the
        /// requirement that the purchase order item's product matches this line's product. The
        /// difference is therefore the unreceived quantity allocated to this line on some other
        /// product; TotalOrders 6 and OnOrder 5 leave 1.
        /// </summary>
        private class TreatmentOnOrderFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => Formula(FormulaOperator.Subtract, 
                    Property(x => x.TotalOrders), 
                    Property(x => x.OnOrder)
                );
        }

        /// <summary>
        /// Adds the stock movements for this line and style to OnOrder, then subtracts TotalOrders.
        /// Movements are summed as Units, or as Qty divided by Dimensions.Value when a conversion
        /// is set. Movements of 5, OnOrder 3 and TotalOrders 4 give 5 + 3 - 4 = 4. Unlike
        /// InStockFormula, the movement sum also requires Style.ID to match.
        /// </summary>
        private class AllocatedFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => Formula(FormulaOperator.Subtract,
                    Formula(FormulaOperator.Add, 
                        If<string>(x => x.Property(x => x.Dimensions.Unit.Conversion), Condition.Equals, x => x.Constant(""), "")
                        .Then(
                            Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(c => c.Units), null)
                                .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)
                                .WithLink(x => x.Style.ID, x => x.Style.ID)
                        )
                        .Else(
                            Formula(FormulaOperator.Divide, 
                                Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(c => c.Qty), null)
                                .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)
                                .WithLink(x => x.Style.ID, x => x.Style.ID),
                                Property(x => x.Dimensions.Value)
                            )
                        ),
                        Property(x => x.OnOrder)
                    ),
                    Property(x => x.TotalOrders)
                );

        }

        /// <summary>
        /// Counts only picking list items linked to this line whose PickingList.StockUpdated is
        /// still DateTime.MinValue; the usual conversion rule divides by Dimensions.Value when
        /// Unit.Conversion is not empty.
        /// </summary>
        private class PickRequestedFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => If<string>(x => x.Property(x => x.Dimensions.Unit.Conversion), Condition.Equals, x => x.Constant(""), "")
                    .Then(
                        Aggregate<PickingListItem>(AggregateCalculation.Sum, x=>x.Property(x=>x.Quantity), Filter<PickingListItem>.Where(x=>x.PickingList.StockUpdated).IsEqualTo<PickingListItem, DateTime>(DateTime.MinValue) )
                            .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)
                    )
                    .Else(
                        Formula(FormulaOperator.Divide, 
                            Aggregate<PickingListItem>(AggregateCalculation.Sum, x => x.Property(x => x.Quantity), Filter<PickingListItem>.Where(x => x.PickingList.StockUpdated).IsEqualTo<PickingListItem, DateTime>(DateTime.MinValue))
                                .WithLink(x => x.JobRequisitionItem.ID, x => x.ID),
                            Property(x => x.Dimensions.Value)
                        )
                    );
            
        }

        /// <summary>
        /// Filters stock movements to the Issue type and links them by line ID and style. With an
        /// empty conversion it sums each movement's Issued value; otherwise it sums Qty and divides
        /// by Dimensions.Value.
        /// </summary>
        private class IssuedFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => If<string>(x => x.Property(x => x.Dimensions.Unit.Conversion), Condition.Equals, x => x.Constant(""), "")
                       .Then(
                           Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(x => x.Issued), Filter<StockMovement>.Where(x => x.Type).IsEqualTo<StockMovement, StockMovementType>(StockMovementType.Issue))
                               .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)
                               .WithLink(x => x.Style.ID, x => x.Style.ID)
                       )
                       .Else(
                           Formula(FormulaOperator.Divide,
                               Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(x => x.Qty), Filter<StockMovement>.Where(x => x.Type).IsEqualTo<StockMovement, StockMovementType>(StockMovementType.Issue))
                               .WithLink(x => x.JobRequisitionItem.ID, x => x.ID)
                               .WithLink(x => x.Style.ID, x => x.Style.ID),
                               Property(x => x.Dimensions.Value)
                           )
                       );
            
        }

        /// <summary>
        /// Issued scaled by Dimensions.Value, so Issued 4 with a Value of 2.5 gives 10.
        /// </summary>
        private class TotalIssuedFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => Formula(FormulaOperator.Multiply,
                    Property(x => x.Issued),
                    Property(x => x.Dimensions.Value)
                );
        }

        /// <summary>
        /// Allocated scaled by Dimensions.Value, mirroring TotalIssuedFormula.
        /// </summary>
        private class TotalAllocatedFormula : ComplexFormulaGenerator<JobRequisitionItem, double>
        {
            public override IComplexFormulaNode<JobRequisitionItem, double> GetFormula()
                => Formula(FormulaOperator.Multiply,
                    Property(x => x.Allocated),
                    Property(x => x.Dimensions.Value)
                );
        }

        /// <summary>
        /// Concatenates the PONumber of each purchase order reached through allocations for this
        /// line; there is no received-date filter, so received orders are listed too.
        /// </summary>
        private class PurchaseOrderNumbersFormula : ComplexFormulaGenerator<JobRequisitionItem, string>
        {
            public override IComplexFormulaNode<JobRequisitionItem, string> GetFormula()
                => Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Concat, x => x.Property(x => x.Item.PurchaseOrder.PONumber), null)
                       .WithLink(x => x.JobRequisitionItem.ID, x => x.ID);
        }

        /// <summary>
        /// Create a temporary data class to store the information that we'll need at various points in the update through a job.
        /// Should make saving job items quicker since it'll just be all in memory
        /// </summary>
        public class JRICostData
        {
            /// <summary>
            /// Product IDs the cached arrays were fetched for. UpdateCosts refetches when any
            /// requested product is missing from this list, and on refetch replaces it with that
            /// call's IDs rather than merging.
            /// </summary>
            public Guid[] ProductIDs { get; set; } = Array.Empty<Guid>(); // Collected for searching Product Instance

            /// <summary>
            /// We use ID, Style, and Dimensions to join and find the proper Instance based on JRI data
            /// </summary>
            public ProductInstance[] Instances { get; set; } = Array.Empty<ProductInstance>();

            /// <summary>
            /// Supplier products for every supplier of the cached products, including both
            /// job-specific rows and rows with an empty Job.ID.
            /// </summary>
            public SupplierProduct[] SupplierProducts { get; set; } = Array.Empty<SupplierProduct>();

            /// <summary>
            /// We need ID, JobID and Group for joins
            /// </summary>
            public SupplierDiscount[] SupplierDiscounts { get; set; } = Array.Empty<SupplierDiscount>();
        }

        /// <summary>
        /// Sets UnitCost on each line in a fixed order of preference. First comes a supplier
        /// product matching product, supplier, style, dimensions and job. Next comes one valid for
        /// all jobs (empty Job.ID), priced through a discount if one matches. Then comes the
        /// matching product instance's NettCost, and finally 0. Every assignment runs inside
        /// MonitorChanges with the caller's changes dictionary. Passing the same JRICostData across
        /// calls lets later calls skip the queries while the requested products stay within the
        /// cached set.
        /// </summary>
        public static void UpdateCosts(IEnumerable<JobRequisitionItem> items, Dictionary<string, object> changes, JRICostData? data = null)
        {
            // Reuses the sequence directly when it is already an array; otherwise it materialises
            // it once for the ID scans.
            JobRequisitionItem[] jritems = items as JobRequisitionItem[] ?? items.ToArray();

            // Lines without a product are skipped here. If no line has one, the method returns
            // before querying and leaves every UnitCost untouched.
            Guid[] productIds = jritems.Where(x => x.Product.ID != Guid.Empty).Select(x => x.Product.ID).ToArray();
            if(productIds.Length == 0)
                return;

            // Job IDs of lines with a product, plus Guid.Empty so that discounts applying to all
            // jobs are fetched alongside job-specific ones; Distinct removes repeats, such as
            // several lines on one job.
            Guid[] jobids = jritems.Where(x => x.Product.ID != Guid.Empty).Select(x => x.Job.ID).ToList().Append(Guid.Empty).Distinct().ToArray();
            
            // If IDs we care about have changed, or if there is no data, go get data
            bool collectArrays = data is null || productIds.Any(x => !data.ProductIDs.Contains(x));

            // Declared unassigned; both branches below fill all three arrays before the per-line
            // loop reads them.
            SupplierProduct[]? supplierProduct;
            SupplierDiscount[]? discount;
            ProductInstance[]? instance;

            if(collectArrays)
            {
                // Include all Supplier Products so that simply changing the supplier on a screen will update the price accordingly

                MultiQuery q = new MultiQuery();

                // Supplier products of every supplier for these products are fetched, so the
                // cached arrays still cover a line whose supplier is changed later.
                q.Add<SupplierProduct>(Filter<SupplierProduct>.Where(x => x.Product.ID).InList(productIds),
                    Columns.None<SupplierProduct>()
                        .Add(x => x.Product.ID).Add(x => x.Supplier.ID).Add(x => x.Style.ID)
                        .AddDimensionsColumns(x => x.Dimensions, Selnoto.Classes.Dimensions.ColumnsType.Local)
                        .Add(x => x.Job.ID).Add(x => x.SupplierCode).Add(x => x.SupplierDescription).Add(x => x.TradePrice).Add(x => x.CostPrice).Add(x => x.DiscountGroup.ID)
                    );
                // Discounts are limited to the collected job IDs and to discount groups referenced
                // by supplier products of these products, through a subquery on
                // SupplierProduct.DiscountGroup.ID.
                q.Add<SupplierDiscount>(Filter<SupplierDiscount>.Where(x => x.Job.ID).InList(jobids).And(x=>x.Group.ID).InQuery(Filter<SupplierProduct>.Where(x => x.Product.ID).InList(productIds), x => x.DiscountGroup.ID),
                    Columns.None<SupplierDiscount>().Add(x => x.Group.ID).Add(x => x.Job.ID).Add(x => x.Group.Type).Add(x => x.Value)
                );

                if (collectArrays) // If arrays are collected, requery
                {
                    // Instances carry Product, Style, the local dimension columns and NettCost,
                    // which are exactly the fields used by the last-resort match.
                    q.Add<ProductInstance>(Filter<ProductInstance>.Where(x => x.Product.ID).InList(productIds),
                        Columns.None<ProductInstance>().Add(x => x.Product.ID).Add(x => x.Style.ID).AddDimensionsColumns(x => x.Dimensions, Selnoto.Classes.Dimensions.ColumnsType.Local).Add(x => x.NettCost)
                    );
                }

                // Collect in a way we can pull back from the data
                q.Query();

                // Results are taken per type from the batched MultiQuery, which ran all added
                // queries in the single Query call above.
                supplierProduct = q.Get<SupplierProduct>().ToArray<SupplierProduct>();
                discount = q.Get<SupplierDiscount>().ToArray<SupplierDiscount>();
                instance = collectArrays ? q.Get<ProductInstance>().ToArray<ProductInstance>() : data!.Instances;

                // Store into data
                if (data != null)
                {
                    // A caller-supplied data object is filled so the next call can reuse these
                    // arrays; when data is null, the results live only for this call.
                    data.SupplierProducts = supplierProduct;
                    data.SupplierDiscounts = discount;
                    if (collectArrays)
                    {
                        data.ProductIDs = productIds;
                        data.Instances = instance;
                    }
                }
            }
            else
            {
                // Cache hit: every requested product is already in data.ProductIDs, so the stored
                // arrays are used without any query.
                supplierProduct = data!.SupplierProducts;
                discount = data!.SupplierDiscounts;
                instance = data!.Instances;
            }

            // Lines whose product is empty find no supplier product or instance, because every
            // array was fetched only for non-empty product IDs. They end with UnitCost 0 whenever
            // other lines in the batch have products.
            foreach (var item in items)
            {
                if (supplierProduct != null)
                {
                    // Look for the specific product supplier combination
                    var sp = supplierProduct.FirstOrDefault(x => x.Product.ID == item.Product.ID && x.Supplier.ID == item.Supplier.ID && x.Style.ID == item.Style.ID && x.Dimensions.Equals(item.Dimensions) && x.Job.ID == item.Job.ID);

                    // A job-specific price wins outright and takes the supplier's CostPrice with
                    // no discount applied; continue skips the remaining fallbacks.
                    if (sp is not null)
                    {
                        item.MonitorChanges(() =>
                        {
                            // UnitCost is assigned by name through SetPropertyValue, with the name
                            // built from the expression using "." as the separator.
                            item.SetPropertyValue(item.GetFullPropertyName(x => x.UnitCost, "."), sp.CostPrice);
                        }, changes);
                        continue;
                    }

                    // If not, look for a version that is valid for all Jobs
                    sp = supplierProduct.FirstOrDefault(x => x.Product.ID == item.Product.ID && x.Supplier.ID == item.Supplier.ID && x.Style.ID == item.Style.ID && x.Dimensions.Equals(item.Dimensions) && x.Job.ID == Guid.Empty);

                    // A job-independent supplier product may be priced through its DiscountGroup;
                    // a discount row for this line's job is preferred over one with an empty
                    // Job.ID.
                    if (sp is not null)
                    {
                        // If one has been found, check for a valid discount on this job
                        var dim = discount.FirstOrDefault(x => x.Job.ID == item.Job.ID && x.Group.ID == sp.DiscountGroup.ID);
                        // If not found, search blank job
                        dim ??= discount.FirstOrDefault(x => x.Job.ID == Guid.Empty && x.Group.ID == sp.DiscountGroup.ID);
                        // If discount is found, determine what to peg cost as
                        if (dim is not null)
                        {
                            // For a Discount-type group, Value is a percentage off TradePrice.
                            // Value 20 gives a multiplier of (100 - 20) / 100 = 0.8, so a
                            // TradePrice of 50 becomes 40. Any other group type uses Value itself
                            // as the unit cost.
                            if (dim.Group.Type == SupplierDiscountGroupType.Discount)
                            {
                                // If a discount, then costprice = tradeprice*discount rate

                                double multiplier = (((100d - dim?.Value) ?? 0) / 100d);
                                item.MonitorChanges(() =>
                                {
                                    item.SetPropertyValue(item.GetFullPropertyName(x => x.UnitCost, "."), sp.TradePrice * multiplier);
                                }, changes);
                            }
                            else
                            {
                                // Otherwise, costprice = discountvalue
                                item.MonitorChanges(() =>
                                {
                                    item.SetPropertyValue(item.GetFullPropertyName(x => x.UnitCost, "."), dim.Value);
                                }, changes);
                            }
                        }
                        else
                        {
                            // If no discount, costprice = costprice of the supplier product
                            item.MonitorChanges(() =>
                            {
                                item.SetPropertyValue(item.GetFullPropertyName(x => x.UnitCost, "."), sp.CostPrice);
                            }, changes);
                            continue;
                        }
                        // Both discount branches and the no-discount branch end here, so the
                        // instance lookup below runs only when no supplier product matched.
                        continue;
                    }
                }

                // As a last resort, get data from the related Product Instance

                ProductInstance? inst = instance.FirstOrDefault(x => x.Product.ID == item.Product.ID && x.Style.ID == item.Style.ID && x.Dimensions.Equals(item.Dimensions));
                // The last fallback matches an instance on product, style and dimensions, ignoring
                // supplier and job. When none matches, UnitCost is set to 0 rather than left as it
                // was.
                if (inst is not null)
                {
                    item.MonitorChanges(() =>
                    {
                        item.SetPropertyValue(item.GetFullPropertyName(x => x.UnitCost, "."), inst.NettCost);
                    }, changes);
                }
                else
                {
                    item.MonitorChanges(() =>
                    {
                        item.SetPropertyValue(item.GetFullPropertyName(x => x.UnitCost, "."), 0d);
                    }, changes);
                }
            }


        }


        #region Sequence
        /// <summary>
        /// Order value for the ISequenceable interface this class implements; it has no editor.
        /// </summary>
        private long cko;
        [NullEditor]
        public long Sequence
        {
            get
            {
                return GetValue(ref cko);
            }
            set
            {
                if (cko == value)
                {
                    return;
                }
                var oldValue = Sequence;
                SetValue(ref cko, value);
                OnPropertyChanged(nameof(Sequence), oldValue, Sequence);
            }
        }
        #endregion


        /// <summary>
        /// The four date fields start at DateTime.MinValue, the value StatusFormula treats as
        /// neither cancelled nor archived.
        /// </summary>
        public JobRequisitionItem()
        {
            ckl = DateTime.MinValue;
            ckk = DateTime.MinValue;
            ckj = DateTime.MinValue;
            cki = DateTime.MinValue;
        }
    }
}
