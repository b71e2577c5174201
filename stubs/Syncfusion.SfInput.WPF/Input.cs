// Stand-in for Syncfusion.Windows.Controls.Input (Syncfusion.SfInput.WPF, paid and not served): the splitter and range slider the program uses, built on WPF's own controls.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Input")]

namespace Syncfusion.Windows.Controls.Input
{
    /// <summary>A splitter between the rows or columns of a Grid.</summary>
    public class SfGridSplitter : GridSplitter { }

    /// <summary>A slider between Minimum and Maximum.</summary>
    public class SfRangeSlider : Slider { }
}

// A namespace a caller imports without using a type from it: it holds one internal marker so it exists.
namespace Syncfusion.UI.Xaml.Editors { internal static class NamespaceMarker { } }
