/*
 * Defines handler signatures for a team selector's selection changes and settings changes; each
 * passes the sender and a change-specific arguments object and returns nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PropertyChanged;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;

namespace PrivaTor
{
    public delegate void TeamSelectorSelectionChanged(object sender, TeamSelectorSelectionChangedArgs args);
    public delegate void TeamSelectorSettingsChanged(object sender, TeamSelectorSettingsChangedArgs args);
}
