using System.Windows;
using slf4net;
using DeviceId;
using DeviceId.Encoders;
using DeviceId.Formatters;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Rpc;
using ObmeLor.RPC;
using ObmeLor.IO;
using System.Net.NetworkInformation;
using ObmeLor.Wpf;
using Syncfusion.Windows.Shared;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
}
