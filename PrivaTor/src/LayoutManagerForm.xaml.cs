using System.Windows;
using System.Windows.Controls;
using ObmeLor.Client;
using Syncfusion.Windows.Tools.Controls;
using ObmeLor.PanelSerialisation;

namespace PrivaTor
{
}
