/*
 * Defines a warehouse stock movement record: a product and its dimensions received into or issued
 * from a location, optionally tied to a job, scope, requisition item, purchase order item, invoice
 * and batch. Units, Qty, Value, IsRemnant and Documents are computed by nested formula generators.
 * DoPropertyChanged also recalculates Units and Qty in memory when Received, Issued or
 * Dimensions.Value change, and a flag guards against nested recalculation. The static constructor
 * pairs the product's default style and the job's default scope with this record's Style and
 * JobScope. Transfers pair two movements by giving both one shared TransferID and Transaction,
 * with one typed TransferOut and the other TransferIn.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

using Selnoto.Classes;
using System.Runtime.CompilerServices;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing, editing and deleting a movement are all governed by StockMovementBatch permissions,
    /// and deletion reuses the edit permission.
    /// </summary>
    [UserTracking("Warehousing")]
    [EntitySecurity(CanView = typeof(CanView<StockMovementBatch>), CanEdit = typeof(CanEdit<StockMovementBatch>), CanDelete = typeof(CanEdit<StockMovementBatch>))]
    public class StockMovement : StockEntity, IRemotable, IPersistent, IOneToMany<StockLocation>, IOneToMany<Product>, ILicense<WarehouseLicense>, IStockHolding, IJobMaterial, IExportable, IImportable, IPostable, IPostableFragment, IInvoiceable
    {

        /// <summary>
        /// Restricts the Product lookup to products whose NonStock flag is false; the items being
        /// edited are not consulted, so the filter is the same for every selection.
        /// </summary>
        private class ProductLookupGenerator : LookupDefinitionGenerator<Product, StockMovement>
        {
            public override Filter<Product> DefineFilter(StockMovement[] items)
        => LookupFactory.DefineFilter<Product>()
            .And(x => x.NonStock).IsEqualTo(false);
        }

        [DateTimeEditor]
        [EditorSequence(0)]
        [SecondaryIndex]
        public DateTime Date { get => GetValue(ref fid); set => SetValue(ref fid, value); }
        /// <summary>
        /// Defaults to DateTime.MinValue until a date is assigned.
        /// </summary>
        private DateTime fid = new DateTime();

        /* Stock Product Properties */
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Ignore)]
        [RequiredColumn]
        [LookupDefinition(typeof(ProductLookupGenerator))]
        public override ProductLink Product { get => GetValue(ref fie); set => SetValue(ref fie, value); }
        private ProductLink fie = new ProductLink();

        [EditorSequence(2)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions { get => GetValue(ref fif); set => SetValue(ref fif, value); }
        private StockDimensions fif = new StockDimensions();

        [EditorSequence(3)]
        [EntityRelationship(DeleteAction.SetNull)]
        public ProductStyleLink Style { get => GetValue(ref fig); set => SetValue(ref fig, value); }
        private ProductStyleLink fig = new ProductStyleLink();

        /* Stock Movement Fields */
        [DoubleEditor(Summary = Summary.Sum)]
        [EditorSequence(4)]
        public double Received { get => GetValue(ref fih); set => SetValue(ref fih, value); }
        /// <summary>
        /// Received and Issued are entered separately; Units, Qty and Value are all derived from
        /// their difference.
        /// </summary>
        private double fih = 0.0;

        [DoubleEditor(Summary = Summary.Sum)]
        [EditorSequence(5)]
        public double Issued { get => GetValue(ref fii); set => SetValue(ref fii, value); }
        private double fii = 0.0;

        /// <summary>
        /// Balance has no formula and is not touched by DoPropertyChanged, so it holds whatever
        /// value is assigned.
        /// </summary>
        [DoubleEditor]
        [EditorSequence(6)]
        public double Balance { get => GetValue(ref fij); set => SetValue(ref fij, value); }
        private double fij = 0.0;

        /// <summary>
        /// Units is Received minus Issued, e.g. Received 10 and Issued 4 give 6.
        /// </summary>
        private class StockMovementUnitsFormula : ComplexFormulaGenerator<StockMovement, double>
        {
            public override IComplexFormulaNode<StockMovement, double> GetFormula()
            {
                return Formula(
                    FormulaOperator.Subtract,
                    Property(x => x.Received),
                    Property(x => x.Issued)
                );
            }
        }

        [ComplexFormula(typeof(StockMovementUnitsFormula))]
        [EditorSequence(7)]
        [DoubleEditor(Visible = Visible.Hidden, Editable = Editable.Auto, Summary = Summary.Sum)]
        public double Units { get => GetValue(ref fik); set => SetValue(ref fik, value); }
        private double fik = 0.0;

        /// <summary>
        /// True when this movement's Dimensions.Value is smaller than that of the product's default
        /// instance. For example, a length of 2.4 against a default of 6.0 marks the stock as a
        /// remnant, while equal or larger values give false.
        /// </summary>
        private class IsRemnantCondition : ComplexFormulaGenerator<StockMovement, bool>
        {
            public override IComplexFormulaNode<StockMovement, bool> GetFormula()
            {
                return
                    If<double>(x => x.Property(x => x.Dimensions.Value),
                        Condition.LessThan, 
                        x => x.Property(x => x.Product.DefaultInstance.Dimensions.Value),
                        null
                       )
                    .Then(Constant(true))
                .Else(Constant(false));
            }
        }

        [CheckBoxEditor(Editable = Editable.Auto)]
        [ComplexFormula(typeof(IsRemnantCondition))]
        [EditorSequence(7)]
        public bool IsRemnant { get => GetValue(ref fil); set => SetValue(ref fil, value); }
        private bool fil = false;

        /// <summary>
        /// Qty is units times the per-unit dimension value: 6 units of 2.5 each give 15.
        /// </summary>
        private class QuantityFormula : ComplexFormulaGenerator<StockMovement, double>
        {
            public override IComplexFormulaNode<StockMovement, double> GetFormula()
            {
                return Formula(
                    FormulaOperator.Multiply,
                    Property(x => x.Units),
                    Property(x => x.Dimensions.Value)
                    );
            }
        }

        [EditorSequence(8)]
        [ComplexFormula(typeof(QuantityFormula))]
        [DoubleEditor(Editable = Editable.Auto, Summary = Summary.Sum)]
        public double Qty { get => GetValue(ref fim); set => SetValue(ref fim, value); }
        private double fim = 0.0;

        [CurrencyEditor(Visible = Visible.Default)]
        [EditorSequence(9)]
        public double Cost { get => GetValue(ref fin); set => SetValue(ref fin, value); }
        private double fin = 0.0;

        /* Location Properties */
        [EditorSequence(10)]
        [EntityRelationship(DeleteAction.SetNull)]
        public StockLocationLink Location { get => GetValue(ref fio); set => SetValue(ref fio, value); }
        private StockLocationLink fio = new StockLocationLink();

        /* Job/Employee Assignment Properties */
        [EditorSequence(11)]
        [EntityRelationship(DeleteAction.SetNull)]
        public JobLink Job { get => GetValue(ref fip); set => SetValue(ref fip, value); }
        private JobLink fip = new JobLink();

        [MemoEditor]
        [EditorSequence(12)]
        public string Notes { get => GetValue(ref fiq); set => SetValue(ref fiq, value); }
        private string fiq = "";

        [EditorSequence(13)]
        [EnumLookupEditor(typeof(StockMovementType), Visible = Visible.Default)]
        public StockMovementType Type { get => GetValue(ref fir); set => SetValue(ref fir, value); }
        /// <summary>
        /// New movements start as StockTake until a caller or one of the transfer linking methods
        /// changes the type.
        /// </summary>
        private StockMovementType fir = StockMovementType.StockTake;

        [EditorSequence(14)]
        [EntityRelationship(DeleteAction.SetNull)]
        public EmployeeLink Employee { get => GetValue(ref fis); set => SetValue(ref fis, value); }
        private EmployeeLink fis = new EmployeeLink();

        [NullEditor]
        public Guid Transaction { get => GetValue(ref fit); set => SetValue(ref fit, value); }
        /// <summary>
        /// Each new instance gets its own random Transaction; the transfer linking methods
        /// overwrite it so both halves of a transfer share one value.
        /// </summary>
        private Guid fit = Guid.NewGuid();

        [NullEditor]
        public Guid TransferID { get => GetValue(ref fiu); set => SetValue(ref fiu, value); }
        /// <summary>
        /// Guid.Empty marks a movement not yet linked to a transfer; the linking methods below
        /// reject any checked movement whose TransferID is already set.
        /// </summary>
        private Guid fiu = Guid.Empty;

        [NullEditor]
        public bool System { get => GetValue(ref fiv); set => SetValue(ref fiv, value); }
        private bool fiv = false;

        [NullEditor]
        [Obsolete("Replaced with Type", true)]
        public bool IsTransfer { get => GetValue(ref fiw); set => SetValue(ref fiw, value); }
        private bool fiw = false;

        /* Optional Links */
        [Editable(Editable.Auto)]
        public PurchaseOrderItemLink OrderItem { get => GetValue(ref fix); set => SetValue(ref fix, value); }
        private PurchaseOrderItemLink fix = new PurchaseOrderItemLink();

        [RequiredColumn]
        [LookupDefinition(typeof(JobRequisitionItemLookup))]
        public JobRequisitionItemLink JobRequisitionItem { get => GetValue(ref fiy); set => SetValue(ref fiy, value); }
        private JobRequisitionItemLink fiy = new JobRequisitionItemLink();

        [NullEditor]
        public InvoiceLink Invoice { get => GetValue(ref fiz); set => SetValue(ref fiz, value); }
        private InvoiceLink fiz = new InvoiceLink();

        /// <summary>
        /// Lists requisition items by job number, requisition number and description, and builds
        /// the display text from those same three columns.
        /// </summary>
        private class JobRequisitionItemLookup : LookupDefinitionGenerator<JobRequisitionItem, StockMovement>
        {
            public override Columns<JobRequisitionItem> DefineColumns()
            {
                return Columns
                    .None<JobRequisitionItem>()
                    .Add(x => x.Job.JobNumber)
                    .Add(x => x.Requisition.Number)
                    .Add(x => x.Requisition.Description);
            }

            public override string FormatDisplay(CoreRow row)
            {
                var jobNumber = row.Get<JobRequisitionItem, string>(x => x.Job.JobNumber, true);
                var reqNumber = row.Get<JobRequisitionItem, int>(x => x.Requisition.Number, true);
                var reqDescrip = row.Get<JobRequisitionItem, string>(x => x.Requisition.Description, true);

                // For example, job number J100, requisition 7 and description Steel display as
                // "J100: #7 (Steel)".
                return $"{jobNumber}: #{reqNumber} ({reqDescrip})";
            }
        }

        [LookupDefinition(typeof(JobScopeLookup))]
        [EditorSequence(5)]
        [EntityRelationship(DeleteAction.SetNull)]
        public JobScopeLink JobScope { get => GetValue(ref fja); set => SetValue(ref fja, value); }
        private JobScopeLink fja = new JobScopeLink();

        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, StockMovement>
        {
            /// <summary>
            /// Scopes are offered only when exactly one movement is being edited, and then only the
            /// approved scopes of that movement's job; a null, empty or multi-item selection gets a
            /// filter that matches nothing.
            /// </summary>
            public override Filter<JobScope> DefineFilter(StockMovement[]? items)
            {
                var proxy = items?.Length == 1 ? items[0] : null;

                if (proxy is not null)
                {
                    return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(proxy.Job.ID).And(x => x.Status.Approved).IsEqualTo(true);
                }
                else
                {
                    return Filter.None<JobScope>();
                }
            }

            /// <summary>
            /// Declares Job.ID as the movement column that DefineFilter reads, so it must be loaded
            /// on the single proxy item.
            /// </summary>
            public override Columns<StockMovement> DefineFilterColumns()
            {
                return Columns.None<StockMovement>().Add(x => x.Job.ID);
            }
        }

        public ActualCharge Charge { get => GetValue(ref fjb); set => SetValue(ref fjb, value); }
        private ActualCharge fjb = new ActualCharge();

        /// <summary>
        /// Counts StockMovementBatchDocument rows whose Entity.ID equals this movement's Batch.ID,
        /// so every movement in the same batch reports the same document count.
        /// </summary>
        private class DocumentsCount : ComplexFormulaGenerator<StockMovement, int>
        {
            public override IComplexFormulaNode<StockMovement, int> GetFormula()
            {
                return
                    Count<StockMovementBatchDocument, Guid>(
                        x => x.Property(x => x.ID),
                        null)
                    .WithLink(x => x.Entity.ID, x => x.Batch.ID);
            }
        }

        [ComplexFormula(typeof(DocumentsCount))]
        [NullEditor]
        public int Documents { get => GetValue(ref fjc); set => SetValue(ref fjc, value); }
        private int fjc = 0;

        [EntityRelationship(DeleteAction.Ignore)]
        public StockMovementBatchLink Batch { get => GetValue(ref fjd); set => SetValue(ref fjd, value); }
        private StockMovementBatchLink fjd = new StockMovementBatchLink();

        /* Obsolete Fields */
        [NullEditor]
        [Obsolete("Replaced with Dimensions", true)]
        public double UnitSize { get => GetValue(ref fje); set => SetValue(ref fje, value); }
        private double fje = 0.0;

        /// <summary>
        /// Value is units times unit cost, e.g. 6 units at 12.50 give 75.00; it uses Units rather
        /// than Qty, so cost applies per unit, not per dimension measure.
        /// </summary>
        class ValueFormula : ComplexFormulaGenerator<StockMovement, double>
        {
            public override IComplexFormulaNode<StockMovement, double> GetFormula()
            {
                return Formula(
                    FormulaOperator.Multiply,
                    Property(x => x.Units),
                    Property(x => x.Cost)
                );
            }
        }

        [ComplexFormula(typeof(ValueFormula))]
        [CurrencyEditor(Visible = Visible.Hidden, Editable = Editable.Auto, Summary = Summary.Sum)]
        public double Value { get => GetValue(ref fjf); set => SetValue(ref fjf, value); }
        private double fjf = 0.0;

        [NullEditor]
        [LoggableProperty]
        public DateTime Posted { get => GetValue(ref fjg); set => SetValue(ref fjg, value); }
        private DateTime fjg = new DateTime();

        [NullEditor]
        [LoggableProperty]
        [RequiredColumn]
        public PostedStatus PostedStatus { get => GetValue(ref fjh); set => SetValue(ref fjh, value); }
        /// <summary>
        /// With no initializer, a new movement starts at the PostedStatus enum's default value.
        /// </summary>
        private PostedStatus fjh;

        [NullEditor]
        public string PostedNote { get => GetValue(ref fji); set => SetValue(ref fji, value); }
        private string fji = "";

        [NullEditor]
        public string PostedReference { get => GetValue(ref fjj); set => SetValue(ref fjj, value); }
        private string fjj = "";


        /// <summary>
        /// These cached column paths are what DoPropertyChanged compares incoming property names
        /// against; unitsize targets Dimensions.Value, not the obsolete UnitSize property.
        /// </summary>
        private static Column<StockMovement> unitsize = new Column<StockMovement>(x => x.Dimensions.Value);
        private static Column<StockMovement> issued = new Column<StockMovement>(x => x.Issued);
        private static Column<StockMovement> received = new Column<StockMovement>(x => x.Received);

        /// <summary>
        /// Runs once per type before first use. Each Register call pairs a source path with a
        /// target path on the same movement. The product default instance's style ID pairs with
        /// Style.ID, and the job's default scope ID, Number and Description pair with the matching
        /// JobScope members.
        /// </summary>
        static StockMovement()
        {
            StockEntity.LinkStockDimensions<StockMovement>();

            LinkedProperties.Register<StockMovement, ProductStyleLink, Guid>(
                ass => ass.Product.DefaultInstance.Style,
                link => link.ID,
                ass => ass.Style.ID);

            LinkedProperties.Register<StockMovement, JobScopeLink, Guid>(
                ass => ass.Job.DefaultScope,
                scope => scope.ID,
                ass => ass.JobScope.ID
            );

            LinkedProperties.Register<StockMovement, JobScopeLink, string>(
                ass => ass.Job.DefaultScope,
                scope => scope.Number,
                ass => ass.JobScope.Number
            );

            LinkedProperties.Register<StockMovement, JobScopeLink, string>(
                ass => ass.Job.DefaultScope,
                scope => scope.Description,
                ass => ass.JobScope.Description
            );

        }

        /// <summary>
        /// When true, indicates that a property of this entity is changing, and that we should avoid
        /// recursive 'DoPropertyChanged' calls (to avoid a stack overflow exception)
        /// </summary>
        private bool bChanging = false;

        /// <summary>
        /// Override DoPropertyChanged so that we can recalculate properties which may have changed
        /// 
        /// UnitSize, Received or Issued
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // Any call arriving while a recalculation is under way returns here and also skips the
            // base handler, so only the outer property name reaches base.DoPropertyChanged.
            if(bChanging == true)
                return;

            // For each handled name, after must be a boxed double, since the casts below unbox it
            // directly, and the new value is taken from after rather than read back. Example: with
            // Received 10 and Issued 4, changing Dimensions.Value to 2.5 gives Qty 15.
            if(unitsize.IsEqualTo(name) == true)
            {
                bChanging = true;
                Qty = (Received - Issued) * (double)after;
                bChanging = false;
            }
            else if(issued.IsEqualTo(name) == true)
            {
                bChanging = true;
                // With Received 10, Issued changed to 3 and Dimensions.Value 2, Units becomes 7
                // and Qty 14; Units is assigned first because the Qty line reads it back.
                Units = Received - (double)after;
                Qty = Units * this.Dimensions.Value;
                bChanging = false;
            }
            else if(received.IsEqualTo(name) == true)
            {
                bChanging = true;
                // This mirrors the Issued case: Received changed to 12 with Issued 3 gives Units
                // 9, and Qty is then Units times Dimensions.Value.
                Units = (double)after - Issued;
                Qty = Units * this.Dimensions.Value;
                bChanging = false;
            }

            // Reached for every property name, handled or not, whenever no recalculation is in
            // progress.
            base.DoPropertyChanged(name, before, after);
        }


        /// <summary>
        /// Makes this movement the TransferOut half of a pair with an unlinked TransferIn.
        /// Transaction comes from the argument, or else from other, and is copied back to other. A
        /// fresh TransferID is then written to both. Only other's type and TransferID are
        /// validated.
        /// </summary>
        public void LinkAsTransferOut(StockMovement other, Guid? transaction = null)
        {
            if(other.Type != StockMovementType.TransferIn)
                throw new ArgumentException(
                    $"Provided stock movement is not a TransferIn",
                    nameof(other)
                );

            if(other.TransferID != Guid.Empty)
                throw new ArgumentException(
                    $"Provided stock movement has already been linked to a transfer",
                    nameof(other)
                );

            // If transaction is null, this movement adopts other's Transaction, so the pair ends
            // up sharing one value either way.
            Transaction = transaction ?? other.Transaction;
            other.Transaction = Transaction;
            var transferId = Guid.NewGuid();
            other.TransferID = transferId;
            TransferID = transferId;
            Type = StockMovementType.TransferOut;
        }

        /// <summary>
        /// Runs the same steps as LinkAsTransferOut with the roles swapped: other must be an
        /// unlinked TransferOut, and this movement becomes TransferIn.
        /// </summary>
        public void LinkAsTransferIn(StockMovement other, Guid? transaction = null)
        {
            if(other.Type != StockMovementType.TransferOut)
                throw new ArgumentException(
                    $"Provided stock movement is not a TransferOut",
                    nameof(other)
                );
            if(other.TransferID != Guid.Empty)
                throw new ArgumentException(
                    $"Provided stock movement has already been linked to a transfer",
                    nameof(other)
                );

            Transaction = transaction ?? other.Transaction;
            other.Transaction = Transaction;
            var transferId = Guid.NewGuid();
            other.TransferID = transferId;
            TransferID = transferId;
            Type = StockMovementType.TransferIn;
        }

        /// <summary>
        /// Links two unlinked movements whatever their current types. When a transaction is given,
        /// both movements receive it; without one, transferIn copies transferOut's existing
        /// Transaction.
        /// </summary>
        public static void LinkTransfers(StockMovement transferOut, StockMovement transferIn, Guid? transaction = null)
        {
            if(transferOut.TransferID != Guid.Empty)
                throw new ArgumentException(
                    $"Provided stock movement has already been linked to a transfer",
                    nameof(transferOut)
                );
            if(transferIn.TransferID != Guid.Empty)
                throw new ArgumentException(
                    $"Provided stock movement has already been linked to a transfer",
                    nameof(transferIn)
                );

            // Must come before the LinkAsTransferIn call, whose type check would otherwise throw
            // for a movement still typed as, for example, StockTake.
            transferOut.Type = StockMovementType.TransferOut;
            if(transaction.HasValue)
            {
                transferOut.Transaction = transaction.Value;
            }
            // transferOut's TransferID was checked above, so this call's own checks pass; it then
            // assigns the shared TransferID to both and sets transferIn to TransferIn.
            transferIn.LinkAsTransferIn(transferOut, transaction);
        }
    }
}
