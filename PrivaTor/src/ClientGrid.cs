using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Core;
using PropertyChanged;
using Syncfusion.Dynamic;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Windows.Shared;
using TabPanel = ObmeLor.Wpf.TabPanel;

namespace PrivaTor
{
}
