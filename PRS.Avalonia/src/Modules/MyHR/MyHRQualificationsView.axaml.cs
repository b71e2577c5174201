/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRQualificationsView : UserControl
{
    public MyHRQualificationsView()
    {
        InitializeComponent();
    }
}
