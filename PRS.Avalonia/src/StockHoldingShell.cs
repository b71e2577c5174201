/*
 * Wraps one stock holding row as bindable properties. Each property reads and writes a named value
 * through Get/Set, and ConfigureColumns ties each property name to a StockHolding column path.
 * Where a property feeds a composed display string, its setter also raises a change notification
 * for that string so bound views refresh it. StockHoldingModel.GetAllocations reads LocationID,
 * ProductID, JobID, StyleID, DimensionsUnitID, DimensionsUnitSize and Units from a shell to pick
 * and total its movements.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Mapsui.Utilities;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia
{
    public class StockHoldingShell : Shell<StockHoldingModel, StockHolding>
    {
        /// <summary>
        /// Has no column mapping in ConfigureColumns; it starts as an empty collection.
        /// </summary>
        public ObservableRangeCollection<StockTransaction> Transactions { get; set; } = new();

        public Guid ProductID
        {
            get => Get<Guid>();
            // Also notifies ProductDisplay, because that string is composed from ProductID,
            // ProductCode and ProductName.
            set => Set(value, true, nameof(ProductID), nameof(ProductDisplay));
        }

        public string ProductCode
        {
            get => Get<string>();
            set => Set(value, true, nameof(ProductCode), nameof(ProductDisplay));
        }

        public string ProductName
        {
            get => Get<string>();
            set => Set(value, true, nameof(ProductName), nameof(ProductDisplay));
        }

        /// <summary>
        /// Empty when no product is linked; otherwise it shows the code and name joined by a colon.
        /// </summary>
        public string ProductDisplay => ProductID == Guid.Empty ? "" : $"{ProductCode}: {ProductName}";

        public Guid JobID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string JobNumber
        {
            get => Get<string>();
            // JobNumber and JobName also notify JobDisplay, which is composed from them.
            set => Set(value, true, nameof(JobNumber), nameof(JobDisplay));
        }

        public string JobName
        {
            get => Get<string>();
            set => Set(value, true, nameof(JobName), nameof(JobDisplay));
        }

        /// <summary>
        /// Blank when JobID is Guid.Empty, for example when the holding has no job.
        /// </summary>
        public string JobDisplay => JobID == Guid.Empty ? "" : $"{JobNumber}: {JobName}";

        public Guid LocationID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string LocationCode
        {
            get => Get<string>();
            set => Set(value);
        }

        public string LocationDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        public Guid LocationAreaID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string LocationAreaCode
        {
            get => Get<string>();
            set => Set(value);
        }

        public string LocationAreaDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        public string LocationAreaWarehouseDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// Read-only, with no setter of its own; its value comes only through its column mapping.
        /// </summary>
        public string WarehouseCode => Get<string>();

        public Guid StyleID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string StyleCode
        {
            get => Get<string>();
            // StyleCode and StyleDescription also notify StyleDisplay.
            set => Set(value, true, nameof(StyleCode), nameof(StyleDisplay));
        }

        public string StyleDescription
        {
            get => Get<string>();
            set => Set(value, true, nameof(StyleDescription), nameof(StyleDisplay));
        }

        public string StyleDisplay => StyleID == Guid.Empty ? "" : $"{StyleCode}: {StyleDescription}";

        public Guid DimensionsUnitID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string DimensionsUnitCode
        {
            get => Get<string>();
            set => Set(value);
        }

        public string DimensionsUnitDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        public bool DimensionsHasQuantity
        {
            get => Get<bool>();
            set => Set(value);
        }

        public double DimensionsQuantity
        {
            get => Get<double>();
            // Each dimension setter also notifies DimensionsUnitSize. The size itself is a mapped
            // column value and is not recomputed here.
            set => Set(value, true, nameof(DimensionsQuantity), nameof(DimensionsUnitSize));
        }

        public bool DimensionsHasLength
        {
            get => Get<bool>();
            set => Set(value);
        }

        public double DimensionsLength
        {
            get => Get<double>();
            set => Set(value, true, nameof(DimensionsLength), nameof(DimensionsUnitSize));
        }

        public bool DimensionsHasWidth
        {
            get => Get<bool>();
            set => Set(value);
        }

        public double DimensionsWidth
        {
            get => Get<double>();
            set => Set(value, true, nameof(DimensionsWidth), nameof(DimensionsUnitSize));
        }

        public bool DimensionsHasHeight
        {
            get => Get<bool>();
            set => Set(value);
        }

        public double DimensionsHeight
        {
            get => Get<double>();
            set => Set(value, true, nameof(DimensionsHeight), nameof(DimensionsUnitSize));
        }

        public bool DimensionsHasWeight
        {
            get => Get<bool>();
            set => Set(value);
        }

        public double DimensionsWeight
        {
            get => Get<double>();
            set => Set(value, true, nameof(DimensionsWeight), nameof(DimensionsUnitSize));
        }
        
        public double DimensionsValue
        {
            get => Get<double>();
            set => Set(value);
        }

        public string DimensionsUnitFormula
        {
            get => Get<string>();
            set => Set(value, true);
        }

        public string DimensionsUnitFormat
        {
            get => Get<string>();
            set => Set(value, true);
        }

        public string DimensionsUnitSize
        {
            get => Get<string>();
            // Compared as a string against the movement unit sizes in GetAllocations, so holdings
            // that differ only in size are allocated separately.
            set => Set(value);
        }

        public Guid ImageID
        {
            get => Get<Guid>();
            set
            {
                Set(value);
                // Also raises Image, because Image is derived from ImageID and has no setter to
                // signal its own change.
                DoPropertyChanged(nameof(Image));
            }
        }

        /// <summary>
        /// Returns an empty array when the shell has no parent or the parent has no bytes for this
        /// ID, so bindings always get an array.
        /// </summary>
        public byte[] Image => Parent is not null && Parent.Images.TryGetValue(ImageID, out var bytes) ? bytes : [];

        public double Units
        {
            get => Get<double>();
            set => Set(value);
        }

        public double Available
        {
            get => Get<double>();
            set => Set(value);
        }

        public double AverageCost
        {
            get => Get<double>();
            set => Set(value);
        }

        /// <summary>
        /// Read-only and fetched by explicit name; it maps to LastStockTake, which is spelled
        /// differently.
        /// </summary>
        public DateTime LastStocktake => Get<DateTime>(nameof(LastStocktake));

        /// <summary>
        /// Has no column mapping and no initial value, so it stays null until assigned.
        /// </summary>
        public StockTransactionAllocation[] Allocations { get; set; }

        protected override void ConfigureColumns(ShellColumns<StockHoldingModel, StockHolding> columns)
        {
            // Each Map pairs a shell property name with a StockHolding path, and nameof keeps
            // those names in step with the properties. AverageCost is read from AverageValue, and
            // the Has* flags come from the unit rather than the holding.
            columns
                .Map(nameof(ProductID), x => x.Product.ID)
                .Map(nameof(ProductCode), x => x.Product.Code)
                .Map(nameof(ProductName), x => x.Product.Name)
                .Map(nameof(JobID), x => x.Job.ID)
                .Map(nameof(JobNumber), x => x.Job.JobNumber)
                .Map(nameof(JobName), x => x.Job.Name)
                .Map(nameof(LocationID), x => x.Location.ID)
                .Map(nameof(LocationCode), x => x.Location.Code)
                .Map(nameof(LocationDescription), x => x.Location.Description)
                .Map(nameof(LocationAreaID), x => x.Location.Area.ID)
                .Map(nameof(LocationAreaCode), x => x.Location.Area.Code)
                .Map(nameof(LocationAreaDescription), x => x.Location.Area.Description)
                .Map(nameof(LocationAreaWarehouseDescription), x => x.Location.Area.Warehouse.Description)
                .Map(nameof(WarehouseCode), x => x.Location.Area.Warehouse.Code)
                .Map(nameof(StyleID), x => x.Style.ID)
                .Map(nameof(StyleCode), x => x.Style.Code)
                .Map(nameof(StyleDescription), x => x.Style.Description)
                .Map(nameof(DimensionsUnitID), x => x.Dimensions.Unit.ID)
                .Map(nameof(DimensionsHasQuantity), x => x.Dimensions.Unit.HasQuantity)
                .Map(nameof(DimensionsHasLength), x => x.Dimensions.Unit.HasLength)
                .Map(nameof(DimensionsHasHeight), x => x.Dimensions.Unit.HasHeight)
                .Map(nameof(DimensionsHasWeight), x => x.Dimensions.Unit.HasWeight)
                .Map(nameof(DimensionsHasWidth), x => x.Dimensions.Unit.HasWidth)
                .Map(nameof(DimensionsQuantity), x => x.Dimensions.Quantity)
                .Map(nameof(DimensionsLength), x => x.Dimensions.Length)
                .Map(nameof(DimensionsHeight), x => x.Dimensions.Height)
                .Map(nameof(DimensionsWeight), x => x.Dimensions.Weight)
                .Map(nameof(DimensionsWidth), x => x.Dimensions.Width)
                .Map(nameof(DimensionsUnitFormat), x => x.Dimensions.Unit.Format)
                .Map(nameof(DimensionsUnitFormula), x => x.Dimensions.Unit.Formula)
                .Map(nameof(DimensionsUnitSize), x => x.Dimensions.UnitSize)
                .Map(nameof(DimensionsValue), x => x.Dimensions.Value)
                .Map(nameof(ImageID), x => x.Product.Image.ID)
                .Map(nameof(Units), x => x.Units)
                .Map(nameof(Available), x => x.Available)
                .Map(nameof(AverageCost), x => x.AverageValue)
                .Map(nameof(LastStocktake), x => x.LastStockTake);
        }

        public override string[] TextSearchValues()
        {
            // Only these four values take part in text search; the location, warehouse and unit
            // fields do not.
            return new string[]
            {
                ProductCode,
                ProductName,
                StyleDescription,
                JobNumber
            };
        }
    }
}
