/*
 * Defines handler signatures for a job selector's selection changes and settings changes; each
 * passes the sender and a change-specific arguments object and returns nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PropertyChanged;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;

namespace PrivaTor
{
    public delegate void JobSelectorSelectionChanged(object sender, JobSelectorSelectionChangedArgs args);
    public delegate void JobSelectorSettingsChanged(object sender, JobSelectorSettingsChangedArgs args);

    
}
