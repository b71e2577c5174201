using ObmeLor.Configuration;
using ObmeLor.Core;
using PrivaTor.Dashboards;
using ObmeLor.Wpf;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;
using System.Windows;
using Border = System.Windows.Controls.Border;
using TabControl = System.Windows.Controls.TabControl;

namespace PrivaTor
{
}
