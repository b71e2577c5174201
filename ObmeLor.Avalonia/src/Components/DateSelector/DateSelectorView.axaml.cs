/*
 * Code-behind for the date selector control, which only loads its markup layout.
 */
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Components.DateSelector;
public partial class DateSelectorView : UserControl
{
    public DateSelectorView()
    {
        InitializeComponent();
    }
}
