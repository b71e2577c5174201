/*
 * Code-behind for the notes page that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Components;

public partial class NotesPageView : UserControl
{
    public NotesPageView()
    {
        InitializeComponent();
    }
}
