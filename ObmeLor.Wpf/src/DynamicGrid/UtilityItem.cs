/*
 * Holds the display data for one utility entry: an optional name, icon and text, a size mode, and
 * the command it invokes.
 */
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.Windows.Tools.Controls;

namespace ObmeLor.DynamicGrid
{
    public class UtilityItem
    {

        public string? Name { get; set; }
        public ImageSource? Icon { get; set; }
        public string? Text { get; set; }
        public SizeMode Mode { get; set; }
        public ICommand? Command { get; set; }
    }
}
