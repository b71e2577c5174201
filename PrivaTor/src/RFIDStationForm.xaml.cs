using System.Windows;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Integration;
using ObmeLor.WPF;
using ObmeLor.Wpf;

namespace PrivaTor
{
}
