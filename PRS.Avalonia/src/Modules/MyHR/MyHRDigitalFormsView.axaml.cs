/*
 * Code-behind for the forms view: the constructor only loads its markup, with no other logic.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using Selnoto.Classes;

using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRDigitalFormsView : UserControl
{
    public MyHRDigitalFormsView()
    {
        InitializeComponent();
    }
}
