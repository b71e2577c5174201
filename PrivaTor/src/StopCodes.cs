using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PrivaTor.Equipment.Forms.Stoppages;
using PrivaTor.Kiosk;

namespace PrivaTor
{
}
