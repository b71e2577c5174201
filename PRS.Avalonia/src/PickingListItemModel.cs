/*
 * Loads the items of a picking list and exposes each as a PickingListItemShell whose properties
 * are filled from the columns ConfigureColumns maps, most of them flattened from related records
 * such as the product, style, dimensions, location and job. The model names the item's image ID
 * column through ImageColumn, and the shell's Image property asks its parent model for the bytes
 * of that ID. ProductDisplay and StyleDisplay build "code: name" labels, and text search matches
 * on the description alone.
 */
using System;
using System.Linq.Expressions;
using Avalonia.Media.Imaging;
using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class PickingListItemModel : CoreRepository<PickingListItemModel, PickingListItemShell, PickingListItem>
    {
        public PickingListItemModel(IModelHost host, Func<Filter<PickingListItem>>? filter) : base(host, filter)
        {

        }

        /// <summary>
        /// Tells the base repository which column holds each item's image ID; it is the same column
        /// the shell maps to ImageID, which Image then passes to GetImage.
        /// </summary>
        protected override Expression<Func<PickingListItem, Guid>> ImageColumn => x => x.Image.ID;
    }

    public class PickingListItemShell : Shell<PickingListItemModel, PickingListItem>
    {
        /// <summary>
        /// Holds the ID of the item's picking list, as mapped below; RequisitionJobID is that
        /// picking list's job, kept apart from JobID, which comes from the item's own Job.
        /// </summary>
        public Guid RequisitionID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public Guid RequisitionJobID
        {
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

        public string ProductName
        {
            get => Get<string>();
            set => Set(value);
        }

        public Guid StyleID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string StyleCode
        {
            get => Get<string>();
            set => Set(value);
        }

        public string StyleDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// The Dimensions properties flatten the item's Dimensions record, one property per column,
        /// including the unit's ID and its UnitSize text.
        /// </summary>
        public Guid DimensionsUnitID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public double DimensionsQuantity
        {
            get => Get<double>();
            set => Set(value);
        }

        public double DimensionsLength
        {
            get => Get<double>();
            set => Set(value);
        }

        public double DimensionsWidth
        {
            get => Get<double>();
            set => Set(value);
        }

        public double DimensionsHeight
        {
            get => Get<double>();
            set => Set(value);
        }

        public double DimensionsWeight
        {
            get => Get<double>();
            set => Set(value);
        }

        public double DimensionsValue
        {
            get => Get<double>();
            set => Set(value);
        }

        public string DimensionsUnitSize
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }

        public double Quantity
        {
            get => Get<double>();
            set => Set(value);
        }

        public double ActualQuantity
        {
            get => Get<double>();
            set => Set(value);
        }

        /// <summary>
        /// Read-only, unlike LocationID beside it, so the code follows the mapped Location but
        /// cannot be changed through the shell.
        /// </summary>
        public string LocationCode => Get<string>();

        public Guid LocationID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        public Guid JobID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public Guid SourceJRI
        {
            get => Get<Guid>();
            set => Set(value);
        }

        /// <summary>
        /// Mapped from JobRequisitionItem.ID, while SourceJRI comes from the item's SourceJRI link;
        /// the two are separate columns.
        /// </summary>
        public Guid TargetJRI
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public Guid ImageID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public double Cost
        {
            get => Get<double>();
            set => Set(value);
        }

        public bool Done
        {
            get => Get<bool>();
            set => Set(value);
        }

        /// <summary>
        /// Fetched from the parent model on each read using the current ImageID; the nullable type
        /// lets it come back with no image.
        /// </summary>
        public byte[]? Image => Parent.GetImage(ImageID);

        /// <summary>
        /// Each entry pairs a property, by its nameof name, with an entity column path; dotted
        /// paths such as x.Product.Code pull fields of related records into this flat row.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<PickingListItemModel, PickingListItem> columns)
        {
            columns
                .Map(nameof(RequisitionID), x => x.PickingList.ID)
                .Map(nameof(RequisitionJobID), x => x.PickingList.Job.ID)
                .Map(nameof(ProductID), x => x.Product.ID)
                .Map(nameof(ProductCode), x => x.Product.Code)
                .Map(nameof(ProductName), x => x.Product.Name)
                .Map(nameof(StyleID), x => x.Style.ID)
                .Map(nameof(StyleCode), x => x.Style.Code)
                .Map(nameof(StyleDescription), x => x.Style.Description)
                .Map(nameof(DimensionsUnitID), x => x.Dimensions.Unit.ID)
                .Map(nameof(DimensionsQuantity), x => x.Dimensions.Quantity)
                .Map(nameof(DimensionsLength), x => x.Dimensions.Length)
                .Map(nameof(DimensionsHeight), x => x.Dimensions.Height)
                .Map(nameof(DimensionsWeight), x => x.Dimensions.Weight)
                .Map(nameof(DimensionsWidth), x => x.Dimensions.Width)
                .Map(nameof(DimensionsValue), x => x.Dimensions.Value)
                .Map(nameof(DimensionsUnitSize), x => x.Dimensions.UnitSize)
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(Quantity), x => x.Quantity)
                .Map(nameof(JobID), x => x.Job.ID)
                .Map(nameof(TargetJRI), x => x.JobRequisitionItem.ID)
                .Map(nameof(LocationID), x => x.Location.ID)
                .Map(nameof(LocationCode), x => x.Location.Code)
                .Map(nameof(SourceJRI), x => x.SourceJRI.ID)
                .Map(nameof(ActualQuantity), x => x.ActualQuantity)
                .Map(nameof(ImageID), x => x.Image.ID)
                .Map(nameof(Cost), x => x.Cost)
                .Map(nameof(Done), x => x.Done);
        }

        /// <summary>
        /// Returns an empty string when no product is linked; otherwise code "P100" and name "Bolt"
        /// give "P100: Bolt".
        /// </summary>
        public string ProductDisplay()
        {
            return ProductID == Guid.Empty ? "" : $"{ProductCode}: {ProductName}";
        }

        /// <summary>
        /// Same pattern keyed on StyleID, so code "S2" with description "Blue" shows as "S2: Blue".
        /// </summary>
        public string StyleDisplay()
        {
            return StyleID == Guid.Empty ? "" : $"{StyleCode}: {StyleDescription}";
        }

        /// <summary>
        /// Only the description takes part in text search, so product, style and location codes are
        /// not matched.
        /// </summary>
        public override string[] TextSearchValues()
        {
            return new string[]
            {
                Description
            };
        }
    }
}
