/*
 * Avalonia control code-behind whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PRS.DigitalKey
{
    public partial class DigitalKeysView : UserControl
    {
        public DigitalKeysView()
        {
            InitializeComponent();
        }
    }
}
