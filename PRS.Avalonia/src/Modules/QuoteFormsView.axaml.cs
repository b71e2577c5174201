/*
 * Code-behind for the quote forms view, which only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class QuoteFormsView : UserControl
{
    public QuoteFormsView()
    {
        InitializeComponent();
    }
}
