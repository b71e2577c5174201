using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Wpf;

namespace PrivaTor
{
}
