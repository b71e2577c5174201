using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.DynamicList;
using ObmeLor.DynamicGrid.Syncfusion;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PropertyChanged;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;

namespace PrivaTor
{
}
