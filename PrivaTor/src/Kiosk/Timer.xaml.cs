using System.Windows;
using System.Windows.Controls;

namespace PrivaTor.Kiosk
{
}
