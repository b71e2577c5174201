/*
 * Defines handler signatures for an employee selector's selection changes and settings changes;
 * each takes the sender and its own argument type and returns nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PropertyChanged;

namespace PrivaTor
{
    public delegate void EmployeeSelectorSelectionChanged(object sender, EmployeeSelectorSelectionChangedArgs args);
    public delegate void EmployeeSelectorSettingsChanged(object sender, EmployeeSelectorSettingsChangedArgs args);

    
}
