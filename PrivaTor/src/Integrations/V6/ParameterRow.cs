/*
 * Backs one editable row of V6 report parameters: a label, a source picked from a fixed list, a
 * custom value and a comment, with change notifications for data binding. SourceOption pairs each
 * source value with the text shown for it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selnoto.Classes;

namespace PrivaTor.Integrations.V6;

public class ParameterRow : INotifyPropertyChanged
{
    public string Label { get; }

    /// <summary>
    /// Each row builds its own list, so options in different rows are different objects even when
    /// they hold the same value.
    /// </summary>
    public List<SourceOption> SourceOptions { get; } =
        new List<SourceOption>
        {
            new SourceOption(V6ReportParameterSource.Blank, "BLANK"),
            new SourceOption(V6ReportParameterSource.CustomValue, "CUSTOM VALUE"),
            new SourceOption(V6ReportParameterSource.QuotePref, "$QUOTE_NUM_PREF"),
            new SourceOption(V6ReportParameterSource.QuoteSuff, "$QUOTE_NUM_SUFF"),
            new SourceOption(V6ReportParameterSource.QuoteNum, "$QUOTE_NUM"),
            new SourceOption(V6ReportParameterSource.QuoteID, "$QUOTE_ITEM_ID"),
        };

    private SourceOption _selectedSource;
    public SourceOption SelectedSource
    {
        get => _selectedSource;
        set
        {
            // A reference check, so only picking a different SourceOption object counts as a
            // change.
            if (_selectedSource == value) return;
            _selectedSource = value;
            // Changing the source clears any custom value and also notifies IsFixed, which depends
            // on the source.
            CustomValue = "";
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsFixed));
        }
    }

    private string _customValue = "";
    public string CustomValue
    {
        get => _customValue;
        set
        {
            if (_customValue == value) return;
            _customValue = value;
            OnPropertyChanged();
        }
    }

    private string _comment = "";
    public string Comment
    {
        get => _comment;
        set
        {
            if (_comment == value) return;
            _comment = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// True only for CUSTOM VALUE; a null or any other source gives false.
    /// </summary>
    public bool IsFixed => SelectedSource != null && SelectedSource.Value == V6ReportParameterSource.CustomValue;
    public ParameterRow(int index, V6ReportParameter parameter)
    {
        Label = $"Parameter {index}";
        // Fields are set directly, so no notifications fire and the loaded custom value is not
        // cleared as the setter would clear it. A source missing from the list falls back to
        // BLANK, the first entry, and a null value or comment becomes "".
        _selectedSource =
            SourceOptions.Find(o => o.Value == parameter.Source) ?? SourceOptions[0];
        _customValue = parameter.Value ?? "";
        _comment = parameter.Comment ?? "";
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters call this without an
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public class SourceOption
{
    public V6ReportParameterSource Value { get; }
    public string Display { get; }

    public SourceOption(V6ReportParameterSource value, string display)
    {
        Value = value;
        Display = display;
    }
}
