/*
 * Avalonia user control whose only code is a constructor that loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PRS.Avalonia.Components.ListView;
using ObmeLor.Avalonia;
using Avalonia.VisualTree;

namespace PRS.Avalonia.Modules
{
    public partial class MeetingAgendaEditView : UserControl
    {
        public MeetingAgendaEditView()
        {
            // Builds the child controls from markup; without this call the control stays empty.
            InitializeComponent();
        }
    }
}
