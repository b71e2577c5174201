// Stand-in for Syncfusion.UI.Xaml.Diagram (Syncfusion.SfDiagram.WPF, paid and not served): a diagram renderer, so a plain stand-in that holds nodes, connectors, stencils and layout settings as the program sets them; it draws and lays out nothing.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Diagram")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Diagram.Controls")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Diagram.Stencil")]

namespace Syncfusion.UI.Xaml.Diagram
{
    public class SfDiagram : Control
    {
        public object? Nodes { get; set; }
        public object? Connectors { get; set; }
    }
}

namespace Syncfusion.UI.Xaml.Diagram.Stencil
{
    public class Stencil : Control
    {
    }
}

namespace Syncfusion.UI.Xaml.Diagram.Controls { internal static class NamespaceMarker { } }
namespace Syncfusion.UI.Xaml.Diagram.Layout { internal static class NamespaceMarker { } }
