/*
 * Lists salespeople in a grid with a count of their quotes whose status text matches an 'Initial'
 * keyword list, a count for a 'Current' list, and a weighted workload score, with each row
 * coloured by workload thresholds. Setup adds the three computed columns, loads the lookup lists,
 * builds the header and then loads the grid. Every Reload rebuilds _stats from a quote query and
 * limits the employee rows to the IDs found there. The columns and the row style only read those
 * tallies back. Header edits write into Properties and call Refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PrivaTor.WidgetGroups;

namespace PrivaTor.Dashboards;

public class SalesmanWorkloadDashboard : DynamicDataGrid<Employee>, IDashboardWidget<Residential, SalesmanWorkloadProperties>, IHeaderDashboard
{
    /// <summary>
    /// Per-employee tallies keyed by employee ID. ComputeStats clears and refills this on every
    /// Reload.
    /// </summary>
    private readonly Dictionary<Guid, WorkloadStat> _stats = new();

    /// <summary>
    /// The lists are replaced in LoadLookups, and the combos take them as ItemsSource when they are
    /// created. LoadLookups must therefore run before BuildHeader.
    /// </summary>
    private List<string> _departments = new();
    private List<string> _statuses = new();

    private ComboBox? _departmentCombo;
    private TextBox? _initialKeywordsBox;
    private TextBox? _currentKeywordsBox;
    private ComboBox? _initialStatusPicker;
    private ComboBox? _currentStatusPicker;

    public void Setup()
    {
        ColumnsTag = GetType().Name;

        // Left-positioned action columns. Each one looks up the row's tally through StatFor.
        ActionColumns.Add(new DynamicTextColumn(r =>
        {
            var s = StatFor(r);
            return s.Initial.ToString();
        })
        {
            HeaderText = "Initial",
            Width = 80,
            Alignment = Alignment.MiddleCenter,
            Position = DynamicActionColumnPosition.Left
        });

        ActionColumns.Add(new DynamicTextColumn(r =>
        {
            var s = StatFor(r);
            return s.Current.ToString();
        })
        {
            HeaderText = "Current",
            Width = 80,
            Alignment = Alignment.MiddleCenter,
            Position = DynamicActionColumnPosition.Left
        });
        ActionColumns.Add(new DynamicTextColumn(r =>
        {
            var s = StatFor(r);
            return s.Workload.ToString("N2");
        })
        {
            HeaderText = "Workload",
            Width = 100,
            Alignment = Alignment.MiddleCenter,
            Position = DynamicActionColumnPosition.Left
        });

        LoadLookups();
        BuildHeader();
        Refresh(true, false);
    }

    public void Refresh()
    {
        Refresh(false, true);
    }

    public void Shutdown(CancelEventArgs cancel)
    {
    }

    /// <summary>
    /// Clear runs after the base setup, which drops the base defaults and turns on only column
    /// selection, row filtering and the record count.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.SelectColumns = true;
        options.FilterRows = true;
        options.RecordCount = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns<Employee>();
        columns.Add(x => x.Name);
        columns.Add(x => x.Group);
        return columns;
    }

    protected override void Reload(Filters<Employee> criteria, Columns<Employee> columns, ref SortOrder<Employee>? sort,
        CancellationToken token, Action<CoreTable?, Exception?>? action)
    {
        ComputeStats();

        // With no tallies, the filter matches only an employee whose ID is Guid.Empty instead of
        // passing an empty list to InList.
        if (_stats.Count == 0)
            criteria.Add(FilterBuilder.IsEqualTo(Filter<Employee>.Where(x => x.ID), Guid.Empty));
        else
            criteria.Add(FilterBuilder.InList(Filter<Employee>.Where(x => x.ID), _stats.Keys.ToArray()));

        // Rows sort by name only when the caller gives no sort order.
        if (sort == null) sort = new SortOrder<Employee>(x => x.Name);
        base.Reload(criteria, columns, ref sort, token, action);
    }

    private void ComputeStats()
    {
        _stats.Clear();

        var initialKeywords = SplitKeywords(Properties.InitialStatusKeywords);
        var currentKeywords = SplitKeywords(Properties.CurrentStatusKeywords);

        // The merged, case-insensitive list is used only for the server query. The counting below
        // uses the two lists separately, so a keyword in both lists counts toward both.
        var allKeywords = initialKeywords.Concat(currentKeywords)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // If there are no keywords, _stats stays empty and Reload shows no employees.
        if (allKeywords.Length == 0) return;

        // A blank department keyword takes quotes from all salespeople. Otherwise it keeps quotes
        // whose salesperson's department contains the keyword.
        var filter = string.IsNullOrWhiteSpace(Properties.ResidentialKeyword)
            ? new Filter<Quote>().All()
            : FilterBuilder.Contains(
                Filter<Quote>.Where(x => x.Salesperson.Department), Properties.ResidentialKeyword);

        // Builds an OR chain. For keywords Draft and Sent, this keeps a quote whose status
        // contains Draft or contains Sent.
        var statusFilter = FilterBuilder.Contains(
            Filter<Quote>.Where(x => x.Status.Description), allKeywords[0]);
        for (var i = 1; i < allKeywords.Length; i++)
            statusFilter = FilterBuilder.Contains(
                statusFilter.Or(x => x.Status.Description), allKeywords[i]);

        filter = filter.And(statusFilter);

        var columns = Columns.None<Quote>()
            .Add(x => x.ID)
            .Add(x => x.Salesperson.ID)
            .Add(x => x.Status.Description);

        var quotes = new Client<Quote>()
            .Query(filter, columns)
            .ToObjects<Quote>();

        foreach (var quote in quotes)
        {
            // Quotes without a salesperson are skipped.
            var employeeID = quote.Salesperson?.ID ?? Guid.Empty;
            if (employeeID == Guid.Empty) continue;

            var status = quote.Status?.Description;
            // Status matching is repeated locally so each quote can be assigned to Initial,
            // Current or both.
            var isInitial = AnyContains(status, initialKeywords);
            var isCurrent = AnyContains(status, currentKeywords);

            if (!isInitial && !isCurrent) continue;

            // When the ID is missing, TryGetValue leaves the struct at zero. Because WorkloadStat
            // is a value type, the changed copy must be written back at the end of the loop, or
            // the count is lost.
            _stats.TryGetValue(employeeID, out var stat);
            if (isInitial) stat.Initial++;
            if (isCurrent) stat.Current++;
            // Workload is recomputed from the running counts on every quote. For example, Initial
            // 3 and Current 2 with weights 1 and 2 give 3×1 + 2×2 = 7.
            stat.Workload = stat.Initial * Properties.InitialWeight + stat.Current * Properties.CurrentWeight;
            _stats[employeeID] = stat;
        }
    }

    /// <summary>
    /// A null row or an unknown ID returns a zero tally, so the columns show 0, 0 and 0.00.
    /// </summary>
    private WorkloadStat StatFor(CoreRow? row)
    {
        if (row == null) return default;
        var id = row.Get<Employee, Guid>(c => c.ID, true);
        return _stats.TryGetValue(id, out var s) ? s : default;
    }

    protected override DynamicGridStyle? GetRowStyle(CoreRow? row, DynamicGridStyle? style)
    {
        var rowStyle = new DynamicGridRowStyle { Background = new SolidColorBrush(Colors.Transparent) };
        var stat = StatFor(row);
        var workload = stat.Workload;

        // Limits are tested in order and the first one above the workload wins, so they should
        // ascend. With limits 5, 10 and 15, a workload of 7 is yellow, and a workload of 15 or
        // more is red.
        if (workload < Properties.LimeLimit) // Lime
            rowStyle.Background = new SolidColorBrush(Color.FromRgb(124, 252, 0));
        else if (workload < Properties.YellowLimit) // Yellow
            rowStyle.Background = new SolidColorBrush(Color.FromRgb(255, 235, 59));
        else if (workload < Properties.OrangeLimit) // Orange
            rowStyle.Background = new SolidColorBrush(Color.FromRgb(255, 165, 0));
        else // Red
            rowStyle.Background = new SolidColorBrush(Color.FromRgb(178, 34, 34));

        return rowStyle;
    }

    private void LoadLookups()
    {
        // Lists department codes and quote status descriptions, each sorted, with blanks dropped
        // and case-sensitive duplicates removed.
        _departments = new Client<Employee>()
            .Query(new Filter<Employee>().All(),
                Columns.None<Employee>().Add(x => x.Group))
            .Rows
            .Select(r => r.Get<Employee, string?>(c => c.Group.Code, true)!)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        _statuses = new Client<QuoteStatus>()
            .Query(new Filter<QuoteStatus>().All(),
                Columns.None<QuoteStatus>().Add(x => x.Description))
            .Rows
            .Select(r => r.Get<QuoteStatus, string?>(c => c.Description, true)!)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct()
            .OrderBy(s => s)
            .ToList();
    }

    private void BuildHeader()
    {
        _departmentCombo = new ComboBox
        {
            Padding = new Thickness(5), Width = 180,
            IsEditable = true,
            ItemsSource = _departments,
            Text = Properties.ResidentialKeyword ?? string.Empty,
            ToolTip = "Employee.Department — type a keyword or pick from list (blank = all salespeople)"
        };
        // Typed edits are saved into Properties and applied only when focus leaves the control.
        _departmentCombo.LostFocus += (_, _) =>
        {
            Properties.ResidentialKeyword = _departmentCombo.Text ?? string.Empty;
            Refresh();
        };

        _initialKeywordsBox = MakeBox(Properties.InitialStatusKeywords,
            "Comma-separated QuoteStatus keywords that count as 'Initial'");
        _initialKeywordsBox.LostFocus += (_, _) =>
        {
            Properties.InitialStatusKeywords = _initialKeywordsBox.Text ?? string.Empty;
            Refresh();
        };

        // Picking a status appends it to the Initial text box.
        _initialStatusPicker = MakeStatusPicker("Pick a status to add to Initial", s =>
        {
            AppendKeyword(_initialKeywordsBox, s, v => Properties.InitialStatusKeywords = v);
        });

        _currentKeywordsBox = MakeBox(Properties.CurrentStatusKeywords,
            "Comma-separated QuoteStatus keywords that count as 'Current'");
        _currentKeywordsBox.LostFocus += (_, _) =>
        {
            Properties.CurrentStatusKeywords = _currentKeywordsBox.Text ?? string.Empty;
            Refresh();
        };

        _currentStatusPicker = MakeStatusPicker("Pick a status to add to Current", s =>
        {
            AppendKeyword(_currentKeywordsBox, s, v => Properties.CurrentStatusKeywords = v);
        });

        var refresh = new Button
        {
            Content = "Refresh", Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(5, 0, 0, 0)
        };
        // Reloads with the current settings without waiting for a field to lose focus.
        refresh.Click += (_, _) => Refresh();

        Header
            .Add(new Label { Content = "Department:" }).Add(_departmentCombo)
            .Add(new Label { Content = "Initial:" }).Add(_initialKeywordsBox).Add(_initialStatusPicker)
            .Add(new Label { Content = "Current:" }).Add(_currentKeywordsBox).Add(_currentStatusPicker)
            .Add(refresh);
    }

    private static TextBox MakeBox(string? text, string tooltip) => new()
    {
        Padding = new Thickness(5), Width = 160,
        Text = text ?? string.Empty, ToolTip = tooltip
    };

    private ComboBox MakeStatusPicker(string tooltip, Action<string> onPick)
    {
        var combo = new ComboBox
        {
            Padding = new Thickness(5), Width = 160,
            ItemsSource = _statuses, ToolTip = tooltip
        };
        // Setting SelectedItem to null fires this handler again. The string check ignores that
        // second call, and the reset lets the same status be picked again later.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is string s && !string.IsNullOrWhiteSpace(s))
            {
                onPick(s);
                combo.SelectedItem = null;
            }
        };
        return combo;
    }

    /// <summary>
    /// Skips the keyword if it is already present, ignoring case. Otherwise it rejoins the list
    /// with ", ", so "Draft; Sent" plus Won becomes "Draft, Sent, Won". It then saves the text and
    /// refreshes.
    /// </summary>
    private void AppendKeyword(TextBox box, string keyword, Action<string> persist)
    {
        var existing = SplitKeywords(box.Text).ToList();
        if (existing.Any(p => string.Equals(p, keyword, StringComparison.OrdinalIgnoreCase))) return;

        existing.Add(keyword);
        var csv = string.Join(", ", existing);
        box.Text = csv;
        persist(csv);
        Refresh();
    }

    /// <summary>
    /// Splits on commas or semicolons, trims each entry and drops empty ones. Null gives an empty
    /// array. For example, " a, ,b;c " gives a, b and c.
    /// </summary>
    private static string[] SplitKeywords(string? csv) => (csv ?? string.Empty)
        .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Matches substrings, ignoring case, so the keyword Sent also matches "Resent". A null or
    /// empty status matches nothing.
    /// </summary>
    private static bool AnyContains(string? value, string[] keywords)
    {
        if (string.IsNullOrEmpty(value)) return false;
        foreach (var keyword in keywords)
            if (value.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }

    /// <summary>
    /// Per-employee counts and their weighted score, held by value in _stats.
    /// </summary>
    private struct WorkloadStat
    {
        public int Initial;
        public int Current;

        public double Workload;
    }


    /// <summary>
    /// Settings object read by the stats, the colour limits and the header fields.
    /// </summary>
    public SalesmanWorkloadProperties? Properties { get; set; }
    public event LoadSettings<SalesmanWorkloadProperties>? LoadSettings;
    public event SaveSettings<SalesmanWorkloadProperties>? SaveSettings;

    public DashboardHeader Header { get; } = new();
}
