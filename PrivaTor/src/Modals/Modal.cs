using System.Windows.Controls;

namespace PrivaTor.Modals
{
}
