/*
 * A themed window with no behaviour beyond loading its XAML contents.
 */
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using System.Windows;
using System.Windows.Controls;

namespace PrivaTor.Panels.Quotes
{
    public partial class StencilDesigner : ThemableWindow
    {
        public StencilDesigner()
        {
            InitializeComponent();
        }
    }
}
