using ObmeLor.Wpf;
using PrivaTor.Dashboards;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor
{
}
