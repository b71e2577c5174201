/*
 * Presents an enum value as a drop-down that lists every member of TEnum. Values written to it may
 * be the enum itself or text naming a member. Reading it back returns the selected member, boxed.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;


namespace ObmeLor.DynamicGrid;

public class EnumValueNode<TEnum> : ValueNode where TEnum : struct, Enum
{

    private ComboBox ComboBox;
    
    public EnumValueNode() : base()
    {
        ComboBox = new ComboBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        
        // Enum.GetValues returns the members sorted by underlying value, which fixes the list
        // order and decides which member sits at index 0.
        foreach (TEnum type in Enum.GetValues<TEnum>())
        {
            ComboBox.Items.Add(type);
        }
        
        Content = ComboBox;
    }
    
    public override object? Value
    {
        // Returns null while nothing is selected, otherwise the selected TEnum boxed as object.
        get => ComboBox.SelectedItem;
        set
        {
            // Any value that is neither a TEnum nor text Enum.TryParse accepts selects the first
            // member. For example, null or an unmatched name like "Nope" both land on index 0.
            if (value is TEnum val)
            {
                ComboBox.SelectedItem = val;
            }
            else if (value is string text && Enum.TryParse<TEnum>(text, out val))
            {
                ComboBox.SelectedItem = val;
            }
            else
                ComboBox.SelectedIndex = 0;
        }
    }
    
    public override bool IsEnabled
    {
        get => ComboBox.IsEnabled;
        set
        {
            ComboBox.IsEnabled = value;
            ComboBox.IsReadOnly = !value;
        }
    }
}
