using Microsoft.Xaml.Behaviors;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeLor.WPF;

/// <summary>
/// Provides masking and formatting for WPF TextBox date and time inputs based on a specified date and time format.
/// </summary>
/// <remarks>Use this behavior to restrict and format user input in a TextBox to conform to a specific date and
/// time pattern, such as "yyyy-MM-dd HH:mm:ss". The behavior automatically inserts separators, validates numeric input,
/// and can pre-populate the TextBox with the current date and time on double-click. This helps ensure consistent
/// formatting and prevents invalid values from being entered by the user.</remarks>
public class TextBoxDateTimeMaskBehavior : Behavior<TextBox>
{
        
    /// <summary>
    /// Stays true until the first typed character, so text set from code is fully selected and
    /// typing replaces it.
    /// </summary>
    private bool bFirst = true;
        
    /// <summary>
    /// Each entry is the position of a separator within the digits-only text, paired with the
    /// separator character.
    /// </summary>
    private List<Tuple<int, char>> _separators = new List<Tuple<int, char>>();

    private bool _isEnabled = true;
    private bool _previouslyEnabled = true;

    private string _format = "";
    public string Format
    {
        get => _format;
        set
        {
            _format = value;
            ReloadSeparators();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            if(AssociatedObject != null)
                AssociatedObject.IsEnabled = value;
        }
    }

    public TextBoxDateTimeMaskBehavior(string format, bool isEnabled = true)
    {
        // A null or blank format falls back to day/month/year with a 24-hour time.
        Format = string.IsNullOrWhiteSpace(format) ? "dd/MM/yyyy HH:mm:ss" : format;
        _isEnabled = isEnabled;
    }
        
    /// <summary>
    /// The format is rendered with the current date to find which characters are not digits. For
    /// "dd/MM/yyyy" the result is '/' at 2 and '/' at 4, because positions are counted after
    /// removing earlier separators.
    /// </summary>
    private void ReloadSeparators()
    {
        _separators.Clear();
        var formatted = string.Format("{0:" + _format + "}", DateTime.Now);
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
        // Stores the control's enabled state so detaching can restore it.
        _previouslyEnabled = AssociatedObject.IsEnabled;
        AssociatedObject.IsEnabled = _isEnabled;
        base.OnAttached();
    }

    protected override void OnDetaching()
    {
        AssociatedObject.MouseDoubleClick -= MouseDoubleClick;
        AssociatedObject.TextChanged -= TextChanged;
        AssociatedObject.PreviewTextInput -= PreviewTextInput;
        AssociatedObject.IsEnabled = _previouslyEnabled;
        base.OnDetaching();
    }

    private void MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click fills the box with the current date and time in the mask format.
        AssociatedObject.Text = string.Format("{0:" + Format + "}", DateTime.Now);
    }

    private void PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        bFirst = false; // Set the flag to false once the user has entered a character
        // Only input that parses as a whole number gets through. Separators are never typed;
        // TextChanged inserts them.
        if (!int.TryParse(e.Text, out _))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Strips every separator and then reinserts them at their digit positions. With "dd/MM/yyyy",
    /// typing 0, 1 and 0 gives "01/0".
    /// </summary>
    private void TextChanged(object sender, TextChangedEventArgs e)
    {
        string original = (AssociatedObject.Text ?? "").Trim();
        foreach(var entry in _separators){
            original = original.Replace(entry.Item2.ToString(), "");
        }

        string result = original;

        // Inserts from the last separator back to the first, so earlier insertions do not shift
        // the positions still to be used.
        for (int i = _separators.Count - 1; i >= 0; i--)
        {
            // A separator is added once a digit follows it, so the trailing separator
            // appears only when the next group is started.
            if (original.Length > _separators[i].Item1)
            {
                result = result.Insert(_separators[i].Item1, _separators[i].Item2.ToString());
            }
        }

        // Setting Text raises TextChanged again. The second pass finds the text already formatted
        // and produces the same string.
        AssociatedObject.Text = result;
        if (bFirst)
        {
            AssociatedObject.SelectAll();
        }
        else
        {
            // Keeps the caret at the end, because rewriting the text would otherwise move it.
            AssociatedObject.Select(AssociatedObject.Text.Length, 0);
        }
        e.Handled = true;
    }
}
