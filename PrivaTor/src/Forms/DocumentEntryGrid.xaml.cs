using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Data.Extensions;
using Syncfusion.Dynamic;
using Syncfusion.Dynamic.Implementation;
using Syncfusion.Linq;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Shared;
using ObmeLor.Client;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;
using ObmeLor.WPF;
using ObmeLor.Wpf;

namespace PrivaTor.Forms
{
}
