/*
 * Models one material line on a job: a product, style and stock dimensions tied to a job, plus
 * quantity columns that are filled by aggregate or formula generators named in attributes. Each
 * property keeps its value through GetValue/SetValue under a key equal to its name. It raises
 * OnPropertyChanged with the old and new value only when the value actually changes. Three nested
 * generators build the formulas. Issued sums issue-type stock movements, OnOrder adds purchase
 * order quantities not yet received, and the remaining calculated columns get a constant zero.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Security rules come from the owning Job: viewing needs Job view rights, and both editing and
    /// deleting a material need Job edit rights, so anyone who can edit a job can also delete its
    /// materials.
    /// </summary>
    [AutoEntity(typeof(JobMaterialUnionGenerator))]
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    [UserTracking(typeof(Job))]
    public class JobMaterial : StockEntity, IRemotable, IPersistent, IJobMaterial, IJobMaterialSummary, IManyToMany<Job, Product>, ILicense<ProjectManagementLicense>
    {
        [NullEditor]
        public JobLink Job
        {
            get => GetValue<JobLink>("Job");
            set
            {
                // Static Equals copes with a null current or incoming link; returning here keeps a
                // no-op assignment from raising a change notification.
                if (Equals(Job, value))
                    return;
                // The previous value is read before SetValue so the notification can carry both
                // the old and the newly stored value; every setter below follows the same order.
                var oldValue = Job;
                SetValue<JobLink>("Job", value);
                OnPropertyChanged("Job", oldValue, Job);
            }
        }

        [EditorSequence(1)]
        public override ProductLink Product
        {
            get => GetValue<ProductLink>("Product");
            set
            {
                if (Equals(Product, value))
                    return;
                var oldValue = Product;
                SetValue<ProductLink>("Product", value);
                OnPropertyChanged("Product", oldValue, Product);
            }
        }

        [EditorSequence(2)]
        public ProductStyleLink Style
        {
            get => GetValue<ProductStyleLink>("Style");
            set
            {
                if (Equals(Style, value))
                    return;
                var oldValue = Style;
                SetValue<ProductStyleLink>("Style", value);
                OnPropertyChanged("Style", oldValue, Style);
            }
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any other code that reads or writes UnitSize
        /// fails to compile; the attribute message points to Dimensions instead.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Dimensions", true)]
        public double UnitSize
        {
            get => GetValue<double>("UnitSize");
            set
            {
                // Doubles are compared exactly, so 1.0 and 1.0000001 count as different and raise
                // a notification.
                if (UnitSize == value)
                    return;
                var oldValue = UnitSize;
                SetValue<double>("UnitSize", value);
                OnPropertyChanged("UnitSize", oldValue, UnitSize);
            }
        }

        /// <summary>
        /// Required column; IssuedAggregate and OnOrderAggregate match movements and purchase order
        /// lines against these dimensions as well as against job, product and style.
        /// </summary>
        [EditorSequence(3)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions
        {
            get => GetValue<StockDimensions>("Dimensions");
            set
            {
                if (Equals(Dimensions, value))
                    return;
                var oldValue = Dimensions;
                SetValue<StockDimensions>("Dimensions", value);
                OnPropertyChanged("Dimensions", oldValue, Dimensions);
            }
        }

        /// <summary>
        /// The value comes from the named aggregate type; the setter only stores and notifies.
        /// </summary>
        [EditorSequence(4)]
        [DoubleEditor]
        [Aggregate(typeof(JobMaterialBOMAggregate))]
        public double BillOfMaterials
        {
            get => GetValue<double>("BillOfMaterials");
            set
            {
                if (BillOfMaterials == value)
                    return;
                var oldValue = BillOfMaterials;
                SetValue<double>("BillOfMaterials", value);
                OnPropertyChanged("BillOfMaterials", oldValue, BillOfMaterials);
            }
        }

        [EditorSequence(5)]
        [DoubleEditor]
        [Aggregate(typeof(JobMaterialRequisitionsAggregate))]
        public double Requisitions
        {
            get => GetValue<double>("Requisitions");
            set
            {
                if (Requisitions == value)
                    return;
                var oldValue = Requisitions;
                SetValue<double>("Requisitions", value);
                OnPropertyChanged("Requisitions", oldValue, Requisitions);
            }
        }

        [EditorSequence(6)]
        [DoubleEditor]
        [Aggregate(typeof(JobMaterialPickingListsAggregate))]
        public double PickingLists
        {
            get => GetValue<double>("PickingLists");
            set
            {
                if (PickingLists == value)
                    return;
                var oldValue = PickingLists;
                SetValue<double>("PickingLists", value);
                OnPropertyChanged("PickingLists", oldValue, PickingLists);
            }
        }

        /// <summary>
        /// Read-only in the editor, since its value is the issued-movement sum built by
        /// IssuedAggregate.
        /// </summary>
        [EditorSequence(7)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        [ComplexFormula(typeof(IssuedAggregate))]
        public double Issued
        {
            get => GetValue<double>("Issued");
            set
            {
                if (Issued == value)
                    return;
                var oldValue = Issued;
                SetValue<double>("Issued", value);
                OnPropertyChanged("Issued", oldValue, Issued);
            }
        }

        [EditorSequence(8)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        [Aggregate(typeof(JobMaterialReservedStockAggregate))]
        public double ReservedStock
        {
            get => GetValue<double>("ReservedStock");
            set
            {
                if (ReservedStock == value)
                    return;
                var oldValue = ReservedStock;
                SetValue<double>("ReservedStock", value);
                OnPropertyChanged("ReservedStock", oldValue, ReservedStock);
            }
        }

        /// <summary>
        /// Built by OnOrderAggregate as unreceived purchase order quantity plus unreceived
        /// allocations, with the allocations converted through the material's dimensions when a
        /// unit conversion is set.
        /// </summary>
        [EditorSequence(9)]
        [DoubleEditor]
        [ComplexFormula(typeof(OnOrderAggregate))]
        public double OnOrder
        {
            get => GetValue<double>("OnOrder");
            set
            {
                if (OnOrder == value)
                    return;
                var oldValue = OnOrder;
                SetValue<double>("OnOrder", value);
                OnPropertyChanged("OnOrder", oldValue, OnOrder);
            }
        }

        /// <summary>
        /// JobShortage and the four free-stock columns after it all use CalculatedField, whose
        /// formula is the constant 0.0.
        /// </summary>
        [EditorSequence(10)]
        [DoubleEditor]
        [ComplexFormula(typeof(CalculatedField))]
        public double JobShortage
        {
            get => GetValue<double>("JobShortage");
            set
            {
                if (JobShortage == value)
                    return;
                var oldValue = JobShortage;
                SetValue<double>("JobShortage", value);
                OnPropertyChanged("JobShortage", oldValue, JobShortage);
            }
        }

        [EditorSequence(11)]
        [DoubleEditor]
        [ComplexFormula(typeof(CalculatedField))]
        public double FreeOnHand
        {
            get => GetValue<double>("FreeOnHand");
            set
            {
                if (FreeOnHand == value)
                    return;
                var oldValue = FreeOnHand;
                SetValue<double>("FreeOnHand", value);
                OnPropertyChanged("FreeOnHand", oldValue, FreeOnHand);
            }
        }

        [EditorSequence(12)]
        [DoubleEditor]
        [ComplexFormula(typeof(CalculatedField))]
        public double FreeOnOrder
        {
            get => GetValue<double>("FreeOnOrder");
            set
            {
                if (FreeOnOrder == value)
                    return;
                var oldValue = FreeOnOrder;
                SetValue<double>("FreeOnOrder", value);
                OnPropertyChanged("FreeOnOrder", oldValue, FreeOnOrder);
            }
        }

        [EditorSequence(13)]
        [DoubleEditor]
        [ComplexFormula(typeof(CalculatedField))]
        public double FreeStockTotal
        {
            get => GetValue<double>("FreeStockTotal");
            set
            {
                if (FreeStockTotal == value)
                    return;
                var oldValue = FreeStockTotal;
                SetValue<double>("FreeStockTotal", value);
                OnPropertyChanged("FreeStockTotal", oldValue, FreeStockTotal);
            }
        }

        [EditorSequence(14)]
        [DoubleEditor]
        [ComplexFormula(typeof(CalculatedField))]
        public double FreeStockShortage
        {
            get => GetValue<double>("FreeStockShortage");
            set
            {
                if (FreeStockShortage == value)
                    return;
                var oldValue = FreeStockShortage;
                SetValue<double>("FreeStockShortage", value);
                OnPropertyChanged("FreeStockShortage", oldValue, FreeStockShortage);
            }
        }

        /// <summary>
        /// Sums the Issued quantity of stock movements whose Type is Issue, counting a movement
        /// only when its job, product, style and dimension links all match this material.
        /// </summary>
        private class IssuedAggregate : ComplexFormulaGenerator<JobMaterial, double>
        {
            public override IComplexFormulaNode<JobMaterial, double> GetFormula()
            {
                // The dimension links come from Dimensions.GetLinks with no selectors, unlike the
                // purchase order formulas below, which pass explicit Dimensions selectors for each
                // side.
                return Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(e => e.Issued), Filter<StockMovement>.Where(x => x.Type).IsEqualTo(StockMovementType.Issue))
                    .WithLink(x => x.Job.ID, x => x.Job.ID)
                    .WithLink(x => x.Product.ID, x => x.Product.ID)
                    .WithLink(x => x.Style.ID, x => x.Style.ID)
                    .WithLinks(Selnoto.Classes.Dimensions.GetLinks<StockMovement, JobMaterial>());
            }
        }

        /// <summary>
        /// OnOrder = unallocated quantity on unreceived purchase order lines + allocations on
        /// unreceived lines, where the allocations are divided by Dimensions.Value unless the
        /// unit's Conversion is empty.
        /// </summary>
        private class OnOrderAggregate : ComplexFormulaGenerator<JobMaterial, double>
        {
            public override IComplexFormulaNode<JobMaterial, double> GetFormula()
            {
                // Example: unallocated 10, allocations 24, Dimensions.Value 6. With an empty
                // Conversion the result is 10 + 24 = 34; with any other Conversion it is 10 + 24 /
                // 6 = 14.
                return Formula(FormulaOperator.Add, TotalPO(),
                    ComplexFormulaGenerator.If<JobMaterial, string, double>(ComplexFormulaGenerator.Property<JobMaterial, string>(x => x.Dimensions.Unit.Conversion), Condition.IsEqualTo, ComplexFormulaGenerator.Constant<JobMaterial, string>(""), "")
                        .Then(TotalExplodedAllocations())
                        .Else(Formula(FormulaOperator.Divide, TotalExplodedAllocations(), Property(x => x.Dimensions.Value)))
                    );
            }

            /// <summary>
            /// Sums Unallocated over purchase order items whose ReceivedDate still equals
            /// DateTime.MinValue, matched on job, product, style and dimensions.
            /// </summary>
            private IComplexFormulaNode<JobMaterial, double> TotalPO()
            {
                return Aggregate<PurchaseOrderItem>(AggregateCalculation.Sum, x => x.Property(e => e.Unallocated), Filter<PurchaseOrderItem>.Where(x => x.ReceivedDate).IsEqualTo(DateTime.MinValue))
                    .WithLink(x => x.Job.ID, x => x.Job.ID)
                    .WithLink(x => x.Product.ID, x => x.Product.ID)
                    .WithLink(x => x.Style.ID, x => x.Style.ID)
                    .WithLinks(Selnoto.Classes.Dimensions.GetLinks<PurchaseOrderItem, JobMaterial>(x => x.Dimensions, x => x.Dimensions));
            }

            /// <summary>
            /// Sums allocation Quantity where the parent item's ReceivedDate is DateTime.MinValue.
            /// The job is matched on the allocation itself, but product, style and dimensions are
            /// matched on the parent item.
            /// </summary>
            private IComplexFormulaNode<JobMaterial, double> TotalExplodedAllocations()
            {
                return Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Sum, x => x.Property(e => e.Quantity), Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ReceivedDate).IsEqualTo(DateTime.MinValue))
                    .WithLink(x => x.Job.ID, x => x.Job.ID)
                    .WithLink(x => x.Item.Product.ID, x => x.Product.ID)
                    .WithLink(x => x.Item.Style.ID, x => x.Style.ID)
                    .WithLinks(Selnoto.Classes.Dimensions.GetLinks<PurchaseOrderItemAllocation, JobMaterial>(x => x.Item.Dimensions, x => x.Dimensions));
            }
        }

        /// <summary>
        /// Returns a constant 0.0 formula for every column that names it.
        /// </summary>
        private class CalculatedField : ComplexFormulaGenerator<JobMaterial, double>
        {
            public override IComplexFormulaNode<JobMaterial, double> GetFormula()
            {
                return Constant(0.0);
            }
        }
    }
}
