using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;
using ObmeLor.Core;

namespace PrivaTor
{
}
