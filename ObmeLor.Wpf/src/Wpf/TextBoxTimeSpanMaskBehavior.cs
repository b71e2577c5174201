using Microsoft.Xaml.Behaviors;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeLor.WPF;

/// <summary>
/// Provides masking and formatting for WPF TextBox time span inputs based on a specified time format.
/// </summary>
/// <remarks>Use this behavior to restrict and format user input in a TextBox to conform to a specific time
/// pattern, such as "HH:mm". The behavior automatically inserts separators, validates numeric input,
/// and can pre-populate the TextBox with the current time of day on double-click. This helps ensure consistent
/// formatting and prevents invalid values from being entered by the user.</remarks>
public class TextBoxTimeSpanMaskBehavior : Behavior<TextBox>
{
        
    /// <summary>
    /// Stays true until the first typed character, so text set from code is fully selected and
    /// typing replaces it.
    /// </summary>
    private bool bFirst = true;
        
    private List<Tuple<int, char>> _separators = new List<Tuple<int, char>>();

    private string _format = "HH:mm";
        
    public string Format
    {
        get => _format;
        set
        {
            _format = value;
            ReloadSeparators();
        }
    }
        
    public TextBoxTimeSpanMaskBehavior(string format)
    {
        // A null or blank format falls back to "HH:mm".
        Format = string.IsNullOrWhiteSpace(format) ? "HH:mm" : format;
    }
        
    /// <summary>
    /// The format is rendered with the current time of day to find the non-digit characters. For
    /// "HH:mm" this gives ':' at digit position 2.
    /// </summary>
    private void ReloadSeparators()
    {
        _separators.Clear();
        var formatted = new TimeSpanToStringConverter(_format).Convert(DateTime.Now.TimeOfDay);
        int offset = 0;
        for (int i = 0; i < formatted.Length; i++)
        {
            char c = formatted[i];
            if (!char.IsNumber(c))
            {
                _separators.Add(new Tuple<int, char>(i - offset, c));
                offset++;
            }
        }
    }

    protected override void OnAttached()
    {
        AssociatedObject.PreviewTextInput += PreviewTextInput;
        AssociatedObject.TextChanged += TextChanged;
        AssociatedObject.MouseDoubleClick += MouseDoubleClick;

        base.OnAttached();
    }

    protected override void OnDetaching()
    {
        AssociatedObject.MouseDoubleClick -= MouseDoubleClick;
        AssociatedObject.TextChanged -= TextChanged;
        AssociatedObject.PreviewTextInput -= PreviewTextInput;
        base.OnDetaching();
    }

    private void MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click fills the box with the current time of day in the mask format.
        AssociatedObject.Text = new TimeSpanToStringConverter(Format).Convert(DateTime.Now.TimeOfDay);
    }

    private void PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        bFirst = false; // Set the flag to false once the user has entered a character
        // Only input that parses as a whole number gets through; TextChanged adds the separators.
        if (!int.TryParse(e.Text, out _))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Strips the separators and reinserts them at their digit positions. With "HH:mm", typing 1, 2
    /// and 3 gives "12:3".
    /// </summary>
    private void TextChanged(object sender, TextChangedEventArgs e)
    {
        string original = (AssociatedObject.Text ?? "").Trim();
        foreach(var entry in _separators){
            original = original.Replace(entry.Item2.ToString(), "");
        }

        string result = original;

        // Inserts in reverse order, so earlier insertions do not shift the positions still to be
        // used.
        for (int i = _separators.Count - 1; i >= 0; i--)
        {
            if (original.Length > _separators[i].Item1)
            {
                result = result.Insert(_separators[i].Item1, _separators[i].Item2.ToString());
            }
        }

        // Setting Text raises TextChanged again. That second pass produces the same string.
        AssociatedObject.Text = result;
        if (bFirst)
        {
            AssociatedObject.SelectAll();
        }
        else
        {
            AssociatedObject.Select(AssociatedObject.Text.Length, 0);
        }
        e.Handled = true;
    }
}
