/*
 * Drop-down of filter constants whose items must be KeyValuePair<string, FilterConstant?> pairs;
 * each selection change is passed on as ConstantChanged with the selected constant, or null when
 * nothing is selected.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
namespace ObmeLor.DynamicGrid
{
    public class ConstantNode : ComboBox
    {

        public delegate void ConstantChangedHandler(FilterConstant? constant);
        
        public event ConstantChangedHandler? ConstantChanged;

        public ConstantNode()
        {
            SetResourceReference(StyleProperty, typeof(ComboBox));
            VerticalAlignment = VerticalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Center;
            
            MinWidth = 50;
            
            SelectionChanged += ComboBox_SelectionChanged;   
        }
        
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ConstantChanged?.Invoke(SelectedConstant);
        }
        
        public FilterConstant? SelectedConstant
        {
            // The getter casts SelectedItem, so items of any other type throw
            // InvalidCastException; the setter goes through SelectedValue, which finds a match
            // only when SelectedValuePath points at the pair's Value.
            get => SelectedItem == null ? null : ((KeyValuePair<string, FilterConstant?>)SelectedItem).Value;
            set => SelectedValue = value;
        }



    }
}
