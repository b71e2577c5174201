using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Rpc;
using ObmeLor.Wpf;
using Microsoft.Extensions.Logging;
using Syncfusion.Dynamic;
using Syncfusion.Windows.Tools.Controls;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;

namespace PrivaTor
{
}
