/*
 * A grid column filter that wraps a two-option checkbox filter for rows with or without active
 * issues. It also adds a text box whose text hides matching notes before that check. Typing
 * restarts a 300 ms timer. When the timer fires, the text is saved to per-type user settings and
 * FilterChanged is raised. FilterChanged from the inner filter is also passed on under this
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

internal class ProblemsColumnFilterSettings : IUserConfigurationSettings
{
    public string ExcludeText { get; set; } = string.Empty;
}

/// <summary>
/// Filters the grid to show only rows that have active issues (i.e. notes not marked obsolete).
/// An optional TextBox above the checkboxes lets the user type text that, when present in a note,
/// causes that note to be excluded from the active set.
/// </summary>
internal class ProblemsColumnFilter<TEntity> : IDynamicGridColumnFilter
    where TEntity : Entity, IRemotable, IPersistent, IProblems, new()
{
    public event System.Action<IDynamicGridColumnFilter>? FilterChanged;

    /// <summary>
    /// The settings key includes the entity type name, so each entity type keeps its own exclude
    /// text.
    /// </summary>
    private static string SettingsTag => "ProblemsFilter." + typeof(TEntity).Name;

    private readonly FuncCheckBoxDynamicGridColumnFilter _inner;

    private System.Windows.Controls.TextBox? _excludeBox;
    private string _excludeText = string.Empty;

    public ProblemsColumnFilter()
    {
        // The inner filter calls DoFilterIssues with a predicate built from the ticked options'
        // values, true or false.
        _inner = new FuncCheckBoxDynamicGridColumnFilter(DoFilterIssues, GetFilterData);
        _inner.FilterChanged += _ => FilterChanged?.Invoke(this);
        var settings = new UserConfiguration<ProblemsColumnFilterSettings>(SettingsTag).Load();
        _excludeText = settings.ExcludeText;
        // Each debounce tick saves the text and refilters once; this is also how a change made by
        // ClearFilter is saved.
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer.Stop();
            new UserConfiguration<ProblemsColumnFilterSettings>(SettingsTag).Save(new ProblemsColumnFilterSettings
            {
                ExcludeText = _excludeText
            });
            FilterChanged?.Invoke(this);
        };
    }

    private IEnumerable<System.Tuple<string, object?>> GetFilterData()
    {
        yield return new System.Tuple<string, object?>("Active Issues", true);
        yield return new System.Tuple<string, object?>("No Issues", false);
    }
    public string ExcludeText => _excludeText;
    
    /// <summary>
    /// Whitespace-only text counts as no exclusion. Matching is case-insensitive, so with "late", a
    /// note "Delivery LATE" is dropped.
    /// </summary>
    public IEnumerable<string> GetActiveNotes(string[] notes)
    {
        // Show only notes that don't contain the exclude text (if one is typed).
        return string.IsNullOrWhiteSpace(_excludeText)
            ? notes
            : notes.Where(n => ! n.Contains(_excludeText, System.StringComparison.OrdinalIgnoreCase));
    }

    private bool DoFilterIssues(CoreRow row, System.Predicate<object?> filter)
    {
        // A row with null notes is treated as having no notes, and so no active issues.
        var notes = row.Get<TEntity, string[]>(x => x.Problem.Notes) ?? [];
        var hasActiveIssues = GetActiveNotes(notes).Any();
        // For example, notes ["Late"] with exclude text "late" leave no active notes, so the row
        // matches only "No Issues".
        return filter(hasActiveIssues);
    }

    // -------------------------------------------------------------------------
    // IDynamicGridColumnFilter
    // -------------------------------------------------------------------------

    public FrameworkElement CreateControl()
    {
        var panel = new StackPanel();
        
        _excludeBox = new TextBox
        {
            Background = WPFUtils.ToBrush(System.Windows.Media.Colors.LightYellow),
            Margin = new Thickness(0, 0, 0, 5),
            Padding = new Thickness(5),
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = _excludeText
        };
        new TextBoxPlaceholderBehaviour { Text = "Ignore issues containing..." }.Attach(_excludeBox);
        // Each keystroke stops and restarts the timer, so the refilter runs 300 ms after the last
        // change.
        _excludeBox.TextChanged += (o, e) => { _excludeText = _excludeBox.Text; _debounceTimer.Stop(); _debounceTimer.Start(); };
        panel.Children.Add(_excludeBox);
        
        panel.Children.Add(_inner.CreateControl());
        
        return panel;
    }

    /// <summary>Row predicate — delegates entirely to the inner filter.</summary>
    public bool FilterRow(CoreRow row) => _inner.FilterRow(row);

    public void ClearFilter()
    {
        _excludeText = string.Empty;
        if (_excludeBox != null)
            _excludeBox.Text = string.Empty;
        _inner.ClearFilter();
    }

    /// <summary>
    /// Exclude text alone marks the column as filtered, even when no checkbox is ticked.
    /// </summary>
    public bool IsFiltered() => _inner.IsFiltered() || !string.IsNullOrWhiteSpace(_excludeText);
    
    /// <summary>
    /// Field initializers run before the constructor body, so the timer exists when the constructor
    /// attaches its Tick handler.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounceTimer = new()
    {
        Interval = System.TimeSpan.FromMilliseconds(300),
    };
}
