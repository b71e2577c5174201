/*
 * Defines handler signatures for an equipment selector's selection changes and settings changes;
 * each takes the sender and its own argument type and returns nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PropertyChanged;

namespace PrivaTor
{
    public delegate void EquipmentSelectorSelectionChanged(object sender, EquipmentSelectorSelectionChangedArgs args);
    public delegate void EquipmentSelectorSettingsChanged(object sender, EquipmentSelectorSettingsChangedArgs args);

    
}
