/*
 * Defines two data holders for stock transactions. TransactionHolding takes a flat snapshot of a
 * StockHoldingShell's location, product, style, job, dimension and cost fields, and keeps a
 * reference to the shell itself. StockTransactionAllocation carries a quantity against a job, with
 * change notification on that quantity only. The two types share no state and neither calls the
 * other.
 */
using System;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using System.ComponentModel;
using Avalonia.Threading;
using Svg.Model;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using ObmeLor.Avalonia.Platform;

namespace PRS.Avalonia.Modules
{
    /// <summary>
    /// Copies a holding's fields when built; after that, changes to the shell do not reach these
    /// copies.
    /// </summary>
    public class TransactionHolding
    {
        /// <summary>
        /// Kept alongside the copied fields, so reads through Shell see the shell's current values
        /// while the flat properties keep the values taken at construction.
        /// </summary>
        public StockHoldingShell Shell { get; set; }

        public Guid TransactionID { get; set; }

        public Guid LocationID { get; set; }
        public string LocationCode { get; set; }
        public string LocationDescription { get; set; }

        public Guid ProductID { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }

        public Guid StyleID { get; set; }
        public string StyleCode { get; set; }
        public string StyleDescription { get; set; }

        public Guid JobID { get; set; }
        public string JobName { get; set; }
        public string JobNumber { get; set; }

        /// <summary>
        /// Each dimension value is copied on its own line in the constructor; a property not listed
        /// there keeps its default instead of the shell's value.
        /// </summary>
        public Guid DimensionsUnitID { get; set; }
        public double DimensionsHeight { get; set; }
        public double DimensionsWidth { get; set; }
        public double DimensionsLength { get; set; }
        public double DimensionsQuantity { get; set; }
        public double DimensionsWeight { get; set; }
        public double DimensionsValue { get; set; }
        public string DimensionsUnitSize { get; set; }
        public double AverageCost { get; set; }

        /// <summary>
        /// Quantity is a Guid here and is never set by the constructor.
        /// </summary>
        public Guid Quantity { get; set; }

        /// <summary>
        /// TransactionID is not set here and stays empty until the caller assigns it.
        /// </summary>
        public TransactionHolding(StockHoldingShell shell)
        {
            // Every later line reads from the parameter rather than from Shell, so assigning Shell
            // first is not needed for the copies that follow.
            Shell = shell;
            LocationID = shell.LocationID;
            LocationCode = shell.LocationCode;
            LocationDescription = shell.LocationDescription;
            ProductID = shell.ProductID;
            ProductCode = shell.ProductCode;
            ProductName = shell.ProductName;
            StyleID = shell.StyleID;
            StyleCode = shell.StyleCode;
            StyleDescription = shell.StyleDescription;
            JobID = shell.JobID;
            JobName = shell.JobName;
            JobNumber = shell.JobNumber;
            DimensionsUnitID = shell.DimensionsUnitID;
            DimensionsHeight = shell.DimensionsHeight;
            DimensionsWidth = shell.DimensionsWidth;
            DimensionsLength = shell.DimensionsLength;
            DimensionsQuantity = shell.DimensionsQuantity;
            DimensionsWeight = shell.DimensionsWeight;
            DimensionsValue = shell.DimensionsValue;
            DimensionsUnitSize = shell.DimensionsUnitSize;
            AverageCost = shell.AverageCost;
        }
    }

    public partial class StockTransactionAllocation : ObservableObject
    {
        public Guid ID { get; set; }
        public Guid JobID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Generates a public Quantity property from _quantity that raises PropertyChanged when its
        /// value changes; ID, JobID, Description and Maximum are plain properties and raise nothing
        /// when set.
        /// </summary>
        [ObservableProperty]
        private double _quantity;
        /// <summary>
        /// Maximum is held for the caller; nothing here limits Quantity to it.
        /// </summary>
        public double Maximum { get; set; }
    }
}
