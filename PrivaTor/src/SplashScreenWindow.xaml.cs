using System.Windows;
using System.Windows.Media.Animation;
using CommonServiceLocator;
using ObmeLor.Client;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.RPC;
using ObmeLor.RPC.Rpc;
using ObmeLor.WPF;
using PrivaTor.AdvancedTools;
using Syncfusion.Windows.Tools.Controls;
using Selnoto.Classes;
using Microsoft.Extensions.Logging;

namespace PrivaTor
{
}
