using ObmeLor.Core;
using ObmeLor.Rpc;
using ObmeLor.Wpf;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Shared;
using Selnoto.Classes;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor
{
}
