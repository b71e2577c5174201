/*
 * Code-behind for an Avalonia user control that loads its markup and exposes one shared converter.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules
{
    public partial class PurchaseOrderItemView : UserControl
    {
        public PurchaseOrderItemView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static, so every instance of this view shares one converter object.
        /// </summary>
        public static IValueConverter NullToZeroConverter = new NullToZeroConverter();
    }
}
