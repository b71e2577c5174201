/*
 * Defines a user control whose whole layout comes from its paired Avalonia markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace BRIVOTO.DigitalKey
{
    public partial class CodePopupView : UserControl
    {
        public CodePopupView()
        {
            // Loads that markup; named child controls stay unset until this runs.
            this.InitializeComponent();
        }
    }
}
