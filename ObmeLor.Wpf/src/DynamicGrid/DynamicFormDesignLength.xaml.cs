/*
 * Dialog for editing a WPF GridLength through a unit combo box bound to the types dictionary and a
 * numeric Value editor. The _length field records the last length the dialog set, so the two
 * change handlers can tell their own updates from the user's and do not undo each other. Picking a
 * new unit resets the number to a default. Typing a number while the unit is Auto switches it to
 * Pixel.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeLor.DynamicGrid;

public partial class DynamicFormDesignLength : ObmeLor.Wpf.ThemableWindow
{

    private GridLength _length;
    
    /// <summary>
    /// Keys are the unit values the combo box selects, and the strings are the labels it shows.
    /// </summary>
    private readonly Dictionary<GridUnitType, string> types =
        new()
        {
            { GridUnitType.Auto, "Auto" },
            { GridUnitType.Pixel, "Pixels" },
            { GridUnitType.Star, "Proportion"}
        };
    
    public DynamicFormDesignLength(GridLength length)
    {
        InitializeComponent();

        Type.ItemsSource = types;
        GridLength = length;

    }

    public GridLength GridLength
    {
        get => new GridLength(Value.Value.Value, (GridUnitType)(Type.SelectedValue));
        set
        {
            _length = value;
            Type.SelectedValue = value.GridUnitType;
            Value.Value = value.Value;
        }
    }

    private void OKClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
    
    private void Type_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Example: moving from Pixel 120 to Star stores 1 Star first and then sets Value to 1.
        // Value_ValueChanged then finds the values equal and returns.
        var newValue = e.AddedItems.Count > 0 ? ((KeyValuePair<GridUnitType, string>)e.AddedItems[0]).Key : GridUnitType.Auto;

        if (_length.GridUnitType == newValue) return;

        // Set before the value is reset, so Value_ValueChanged sees no difference and does not
        // flip the unit back.
        _length = new GridLength(newValue == GridUnitType.Pixel ? 50 : 1, newValue);

        if (newValue == GridUnitType.Star)
            Value.Value = 1;
        else if (newValue == GridUnitType.Auto)
            Value.Value = 1;
        else if (newValue == GridUnitType.Pixel)
            Value.Value = 50;

        // Kept in step with the value actually shown.
        _length = new GridLength(Value.Value ?? 1, newValue);
    }

    private void Value_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (_length.Value == Value.Value)
            return;

        // Example: with Auto selected, typing 200 stores 200 Pixel before switching the combo.
        // Type_SelectionChanged then sees no unit change and keeps 200 instead of resetting it to
        // 50.
        if ((GridUnitType)Type.SelectedValue == GridUnitType.Auto)
        {
            _length = new GridLength(Value.Value ?? 1, GridUnitType.Pixel);
            Type.SelectedValue = GridUnitType.Pixel;
        }
    }

    private void ThemableWindow_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                DialogResult = false;
                e.Handled = true;
                break;
            case Key.Enter:
                DialogResult = true;
                e.Handled = true;
                break;
        }
    }
}
