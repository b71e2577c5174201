/*
 * Avalonia user control code-behind whose constructor only loads the markup-defined layout.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRLeaveRequestsEditView : UserControl
{
    public MyHRLeaveRequestsEditView()
    {
        // Builds the controls from markup; call it before accessing any named control.
        InitializeComponent();
    }
}
