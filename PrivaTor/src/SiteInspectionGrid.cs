using ObmeLor.Client;
using ObmeLor.Core;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.Windows;
using ObmeLor.Clients;
using ObmeLor.Rpc;

namespace PrivaTor
{
}
