/*
 * Defines a callback shape that receives a DynamicGridColumns collection to configure and returns
 * nothing, so any changes must be made on the passed object itself.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PropertyChanged;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;

namespace PrivaTor
{
    public delegate void ConfigureColumnsHandler(DynamicGridColumns columns);

}
