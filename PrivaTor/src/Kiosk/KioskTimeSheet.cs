using ObmeLor.WPF;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using Selnoto.Classes;


namespace PrivaTor.Kiosk
{
}
