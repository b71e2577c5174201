using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using PrivaTor.Equipment;

namespace PrivaTor.Forms.Equipment
{
}
