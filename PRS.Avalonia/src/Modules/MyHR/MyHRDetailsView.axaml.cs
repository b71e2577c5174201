/*
 * Avalonia user control whose code-behind adds no behaviour beyond building the layout declared in
 * its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRDetailsView : UserControl
{
    public MyHRDetailsView()
    {
        // Loads the paired markup; without this call the control's layout is never built.
        InitializeComponent();
    }
}
