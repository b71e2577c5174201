/*
 * This is the quote documents view's code-behind, and its constructor only loads the control's
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObmeLor.Avalonia;
using PRS.Avalonia.Components;
using PRS.Avalonia.Components.ListView;

namespace PRS.Avalonia.Modules;

public partial class QuoteDocumentsView : UserControl
{
    public QuoteDocumentsView()
    {
        InitializeComponent();
    }
}
