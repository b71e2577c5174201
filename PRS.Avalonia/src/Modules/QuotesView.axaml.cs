/*
 * Code-behind for the quotes view, loading its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules;

public partial class QuotesView : UserControl
{
    public QuotesView()
    {
        InitializeComponent();
    }
}
