/*
 * Defines the repository and row shell for purchase order lines, flattening job, product,
 * supplier, consignment and order fields into one row through the maps in ConfigureColumns. The
 * model names the line's product image id as its image column, and the shell resolves image bytes
 * from the parent's Images dictionary keyed by ImageID. Properties with setters write back through
 * Set. The supplier name, product name, balance, arrival date and product purchasing-form fields
 * are read-only.
 */
using System;
using System.Linq.Expressions;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class PurchaseOrderItemModel : CoreRepository<PurchaseOrderItemModel, PurchaseOrderItemShell, PurchaseOrderItem>
    {
        public PurchaseOrderItemModel(IModelHost host, Func<Filter<PurchaseOrderItem>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }

        /// <summary>
        /// Follows the product's image id, the same path the shell maps as ImageID.
        /// </summary>
        protected override Expression<Func<PurchaseOrderItem, Guid>>? ImageColumn => (x => x.Product.Image.ID);
    }
    
    public class PurchaseOrderItemShell : Shell<PurchaseOrderItemModel, PurchaseOrderItem>
    {
        public string JobNumber
        {
            get => Get<string>();
            set => Set(value);
        }

        public Guid JobID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        
        /// <summary>
        /// Holds the purchase order's own ID, mapped from PurchaseOrder.ID.
        /// </summary>
        public Guid PurchaseOrderLinkID {
            get => Get<Guid>();
            set => Set(value);
        }

        public Guid ProductID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string ProductCode
        {
            get => Get<string>();
            set => Set(value);
        }

        public Guid ImageID
        {
            get => Get<Guid>();
            set
            {
                Set(value);
                // Image is derived from ImageID, so its change is raised too, keeping bound images
                // in step.
                DoPropertyChanged(nameof(Image));
            }
        }

        /// <summary>
        /// Falls back to an empty array when there is no parent, when the parent has no Images, or
        /// when ImageID is not a key in it, so a missing picture yields zero bytes rather than an
        /// exception.
        /// </summary>
        public byte[] Image => Parent is { Images: { } images } && images.TryGetValue(ImageID, out byte[]? image)
                    ? image
                    : Array.Empty<byte>();

        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }
        
        public Guid SupplierID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        
        public string SupplierCode
        {
            get => Get<string>();
            set => Set(value);
        }

        public double Qty
        {
            get => Get<double>();
            set => Set(value);
        }

        public DateTime ReceivedDate
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        /// <summary>
        /// Comes from the line's consignment, not from the line itself.
        /// </summary>
        public DateTime EstimatedWarehouseArrival => Get<DateTime>();

        public string SupplierName => Get<string>();

        public string ProductName => Get<string>();

        public double Balance => Get<double>();

        public Guid ProductDigitalFormID => Get<Guid>();
        public ProductPurchasingFormStrategy ProductPurchasingFormStrategy => Get<ProductPurchasingFormStrategy>();
        public int ProductPurchasingFormValue => Get<int>();

        /// <summary>
        /// JobNumber and JobID are mapped by literal names while the rest use nameof, so those two
        /// keys must be kept in step with their properties by hand.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<PurchaseOrderItemModel, PurchaseOrderItem> columns)
            => columns
                .Map("JobNumber", x => x.Job.JobNumber)
                .Map("JobID", x => x.Job.ID)
                .Map(nameof(ProductID), x => x.Product.ID)
                .Map(nameof(ProductCode), x => x.Product.Code)
                .Map(nameof(ProductName), x => x.Product.Name)
                .Map(nameof(Balance), x => x.Balance)
                .Map(nameof(ProductDigitalFormID), x => x.Product.DigitalForm.ID)
                .Map(nameof(ProductPurchasingFormStrategy), x => x.Product.PurchasingFormStrategy)
                .Map(nameof(ProductPurchasingFormValue), x => x.Product.PurchasingFormValue)
                .Map(nameof(ImageID), x => x.Product.Image.ID)
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(Qty), x => x.Qty)
                .Map(nameof(ReceivedDate), x => x.ReceivedDate)
                .Map(nameof(EstimatedWarehouseArrival), x => x.Consignment.EstimatedWarehouseArrival)
                .Map(nameof(SupplierName), x => x.PurchaseOrder.Supplier.Name)
                .Map(nameof(PurchaseOrderLinkID), x => x.PurchaseOrder.ID)
                .Map(nameof(SupplierID), x => x.PurchaseOrder.Supplier.ID)
                .Map(nameof(SupplierCode), x => x.SupplierCode);

        /// <summary>
        /// Offers product code, supplier code and job number, in that order, as the text-search
        /// values.
        /// </summary>
        public override string[] TextSearchValues() => [ ProductCode, SupplierCode, JobNumber ];
    }
}
