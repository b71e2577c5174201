using Syncfusion.UI.Xaml.Diagram;

namespace PrivaTor
{
    /// <summary>
    /// The quote drawing surface: the diagram control under the name the quote diagram page uses.
    /// </summary>
    public class CustomDiagram : SfDiagram
    {
    }
}
