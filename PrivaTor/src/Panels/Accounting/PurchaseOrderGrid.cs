using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Rpc;
using ObmeLor.Wpf;
using PrivaTor.WPF.Selnoto.Accounting;

namespace PrivaTor.Panels.Accounting
{
}
