/*
 * Code-behind for a user control whose layout and behaviour are defined in its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Svg.Skia;
using ObmeLor.Avalonia;
using PRS.Avalonia.Components.ListView;

namespace PRS.Avalonia.Modules
{
    public partial class MeetingEditView : UserControl
    {
        public MeetingEditView()
        {
            // Loads the XAML and builds the visual tree, so child controls exist only after this
            // call.
            InitializeComponent();
        }
    }
}
