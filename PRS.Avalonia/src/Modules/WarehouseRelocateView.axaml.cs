/*
 * Backs an Avalonia user control whose only code is a constructor that builds the control from the
 * markup paired with this partial class.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Threading;
using ObmeLor.Avalonia;
using PRS.Avalonia.Components.ListView;

namespace PRS.Avalonia.Modules
{
    public partial class WarehouseRelocateView: UserControl
    {
        public WarehouseRelocateView()
        {
            // Named controls from the markup exist only after this call returns.
            InitializeComponent();
        }
    }
}
