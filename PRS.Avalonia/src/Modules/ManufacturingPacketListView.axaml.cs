/*
 * Code-behind for a list of manufacturing packets. Static converters turn each packet shell into
 * row colours and display text. The view keeps a typed reference to its view model, refreshed on
 * every data context change, so that the list's filter callback can hand shells to it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PRS.Avalonia.Components.ListView;
using ObmeLor.Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Data.Converters;
using System;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{
    public partial class ManufacturingPacketListView : UserControl
    {
        /// <summary>
        /// Priority outranks on-hold, which outranks the date colour. A missing (MinValue) due or
        /// estimated date counts as today, so with both missing the row is light yellow, because
        /// today falls within seven days of itself.
        /// </summary>
        public static FuncValueConverter<ManufacturingPacketShell, IBrush?> BackgroundConverter { get; } = new(x => new SolidColorBrush(x == null ? Colors.Transparent : x.Priority == true ? Colors.Red : x.OnHold ? Colors.Silver : GetColor(x.DueDate == DateTime.MinValue ? DateTime.Today : x.DueDate, x.EstimatedDate == DateTime.MinValue ? DateTime.Today : x.EstimatedDate)));
        public static FuncValueConverter<ManufacturingPacketShell, IBrush?> StatusConverter { get; } = new(x => new SolidColorBrush(x == null || x.OrderID == Guid.Empty ? Colors.Transparent : x.OrderRecDate == DateTime.MinValue ? Colors.Plum : Colors.Purple));
        public static FuncValueConverter<ManufacturingPacketShell, IBrush?> StatusForegroundConverter { get; } = new(x => new SolidColorBrush(x == null || x.OrderID == Guid.Empty ? Colors.Black : x.OrderRecDate == DateTime.MinValue ? Colors.Black : Colors.White));
        /// <summary>
        /// While an order exists but has not been received, this shows its ETA. Otherwise it shows
        /// "To Be Issued" until the packet is issued, then the stage section and percentage.
        /// </summary>
        public static FuncValueConverter<ManufacturingPacketShell, string> ProgressConverter { get; } = new(x => x == null ? "" : x.OrderID != Guid.Empty && x.OrderRecDate == DateTime.MinValue ? $"ETA: {x.OrderETA:dd MMM yy}" : x.Issued == DateTime.MinValue ? "To Be Issued" : $"{x.StageLinkSection} {x.StageLinkPercentage}%");
        public static FuncValueConverter<ManufacturingPacketShell, string> SerialConverter { get; } = new(x => x == null ? "" : CoreUtils.IsNullOrWhiteSpace(x.WaterMark) ? x.Serial : x.Serial + " [" + x.WaterMark + "]");
        public static FuncValueConverter<ManufacturingPacketShell, string> JobNameConverter { get; } = new(x => x == null ? "" : x.JobNumber + ": " + x.JobName);

        private ManufacturingPacketListViewModel? Model;

        /// <summary>
        /// A due date 10 days after the estimate gives green, 3 days after gives yellow, and any
        /// day before gives salmon.
        /// </summary>
        private static Color GetColor(DateTime duedate, DateTime estdate)
        {
            Color result = Colors.LightGreen;
            if (duedate < estdate)
            {
                result = Colors.Salmon;
            }
            else if (duedate < estdate.AddDays(7))
            {
                result = Colors.LightYellow;
            }
            return result;
        }

        public ManufacturingPacketListView()
        {
            InitializeComponent();
        }
        
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Stays null when the data context is another type, and the filter then rejects every
            // shell.
            Model = DataContext as ManufacturingPacketListViewModel;
        }

        private bool ListView_FilterShell(ObmeLor.Avalonia.IShell shell)
        {
            if (shell is not ManufacturingPacketShell p)
                return false;
            else
                return Model?.FilterShell(p) ?? false;
        }
    }

}
