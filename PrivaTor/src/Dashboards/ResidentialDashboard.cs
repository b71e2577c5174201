/*
 * Shows quotes from one chosen month and colours each row by its quote value. Header controls pick
 * the month, filter field, keyword, status keyword and tax basis. BuildHeader reads Properties to
 * seed these controls, so Properties must be set before Setup; each control writes its value back
 * into Properties and calls Refresh. Reload turns those properties into server filters: a month
 * window on QuoteDate, an optional status text match, and a keyword match on the field chosen by
 * FilterMode, which for job style first runs a separate job query. GetRowStyle compares IncTax or
 * ExTax against three limits.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PrivaTor.WidgetGroups;
using System.Linq.Expressions;
using System.Windows;

namespace PrivaTor.Dashboards;

public class ResidentialDashboard : DynamicDataGrid<Quote>, IDashboardWidget<Residential, ResidentialDashboardProperties>, IHeaderDashboard
{
    public void Setup()
    {
        ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));
        
        ColumnsTag = GetType().Name;
        BuildHeader();
        // The first load builds the columns; the later user-driven Refresh() reloads the data.
        Refresh(true, false);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();

        options.SelectColumns = true;
        options.FilterRows = true;
        options.RecordCount = true;
    }

    /// <summary>
    /// Kept as fields so the change handlers read the selection or text back from the same
    /// controls.
    /// </summary>
    private System.Windows.Controls.ComboBox _monthBox;
    private System.Windows.Controls.ComboBox _filterModeBox;
    private System.Windows.Controls.TextBox _keywordBox;
    private System.Windows.Controls.TextBox _statusBox;
    private System.Windows.Controls.CheckBox _gstBox;
    
    private void BuildHeader()
    {
        _monthBox = new System.Windows.Controls.ComboBox { Padding = new Thickness(5), Width = 160 };
        // Index i is the month offset: entry 0 is the current month and entry 11 is eleven months
        // back, matching the offset Reload subtracts.
        for (int i = 0; i < 12; i++)
        {
            var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-i);
            _monthBox.Items.Add(new Tuple<string, int>($"{month:MMMM yyyy}", i));
        }
        _monthBox.DisplayMemberPath = "Item1";
        _monthBox.SelectedValuePath = "Item2";
        // Clamps a stored offset into the 12 entries, so a saved 15 selects index 11 and a
        // negative value selects index 0; Properties.MonthOffset itself changes only when the user
        // picks.
        _monthBox.SelectedIndex = Math.Max(0, Math.Min(Properties.MonthOffset, 11));
        _monthBox.SelectionChanged += (_, _) =>
        {
            if (_monthBox.SelectedItem is Tuple<string, int> tuple)
                Properties.MonthOffset = tuple.Item2;
            Refresh();
        };

        _filterModeBox = new System.Windows.Controls.ComboBox { Padding = new Thickness(5), Width = 200 };
        foreach (ResidentialFilterMode mode in Enum.GetValues(typeof(ResidentialFilterMode)))
            _filterModeBox.Items.Add(mode);
        // As with the month box, the selection is set before the handler is attached, so seeding
        // from Properties triggers no reload.
        _filterModeBox.SelectedItem = Properties.FilterMode;
        _filterModeBox.SelectionChanged += (_, _) =>
        {
            if (_filterModeBox.SelectedItem is ResidentialFilterMode mode)
                Properties.FilterMode = mode;
            Refresh();
        };

        _keywordBox = new System.Windows.Controls.TextBox
        {
            Padding = new Thickness(5),
            Width = 150,
            Text = Properties.ResidentialKeyword,
            ToolTip = "Keyword matched against the selected field (case-insensitive)."
        };
        // Commits on LostFocus rather than on each keystroke, so typing alone does not reload;
        // Reload trims the keyword later.
        _keywordBox.LostFocus += (_, _) =>
        {
            Properties.ResidentialKeyword = _keywordBox.Text ?? string.Empty;
            Refresh();
        };

        _statusBox = new System.Windows.Controls.TextBox
        {
            Padding = new Thickness(5),
            Width = 100,
            Text = Properties.WonStatusKeyword,
            ToolTip = "Quote Status description keyword (e.g. 'Won'). Leave blank to include any status."
        };
        _statusBox.LostFocus += (_, _) =>
        {
            Properties.WonStatusKeyword = _statusBox.Text ?? string.Empty;
            Refresh();
        };
        
        _gstBox = new System.Windows.Controls.CheckBox
        {
            Content = "Inc-GST",
            IsChecked = Properties.IncludeGST,
            VerticalAlignment = VerticalAlignment.Center
        };
        
        // IncludeGST is not used by Reload; it only decides which amount GetRowStyle compares, and
        // the Refresh redraws the rows on that basis.
        _gstBox.Checked += (_, _) =>
        {
            Properties.IncludeGST = true; 
            Refresh();
        };
        
        _gstBox.Unchecked += (_, _) =>
        {
            Properties.IncludeGST = false; 
            Refresh();
        };

        Header.Add(new System.Windows.Controls.Label { Content = "Month:" })
            .Add(_monthBox)
            .Add(new System.Windows.Controls.Label { Content = "Residential by:" })
            .Add(_filterModeBox)
            .Add(new System.Windows.Controls.Label { Content = "Keyword:" })
            .Add(_keywordBox)
            .Add(new System.Windows.Controls.Label { Content = "Won status:" })
            .Add(_statusBox)
            .Add(_gstBox);
    }

    protected override void Reload(Filters<Quote> criteria, Columns<Quote> columns, ref SortOrder<Quote> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // The window is from start up to but excluding start plus one month: with offset 2 and
        // today in month M, rows run from the first day of M-2 up to the first day of M-1.
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-Properties.MonthOffset);
        criteria.Add(FilterBuilder.IsLessThan(
            FilterBuilder.IsGreaterThanOrEqualTo(Filter<Quote>.Where(x => x.QuoteDate), start).And(x => x.QuoteDate),
            start.AddMonths(1)));

        // A blank or whitespace status keyword adds no status filter, so every status is included.
        if (!string.IsNullOrWhiteSpace(Properties.WonStatusKeyword))
            criteria.Add(FilterBuilder.Contains(
                Filter<Quote>.Where(x => x.Status.Description),
                Properties.WonStatusKeyword!));

        // After trimming, a keyword of only spaces skips the field filter entirely, whatever
        // FilterMode is.
        var keyword = (Properties.ResidentialKeyword ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(keyword))
        {
            switch (Properties.FilterMode)
            {
                case ResidentialFilterMode.SalespersonDepartment:
                    criteria.Add(FilterBuilder.Contains(Filter<Quote>.Where(x => x.Salesperson.Department), keyword));
                    break;
                case ResidentialFilterMode.CustomerCode:
                    criteria.Add(FilterBuilder.Contains(Filter<Quote>.Where(x => x.Customer.Code), keyword));
                    break;
                case ResidentialFilterMode.CustomerName:
                    criteria.Add(FilterBuilder.Contains(Filter<Quote>.Where(x => x.Customer.Name), keyword));
                    break;
                case ResidentialFilterMode.QuoteTitle:
                    criteria.Add(FilterBuilder.Contains(Filter<Quote>.Where(x => x.Title), keyword));
                    break;
                case ResidentialFilterMode.JobStyle:
                    // Jobs hold the link to quotes, so the style match is resolved by its own
                    // query that fetches only Quote.ID; empty IDs are dropped and duplicates
                    // removed before the quote filter is built.
                    var matchingQuoteIds = new Client<Selnoto.Classes.Job>()
                        .Query(FilterBuilder.Contains(Filter<Selnoto.Classes.Job>.Where(x => x.Style.Description), keyword), Columns.None<Selnoto.Classes.Job>().Add(x => x.Quote.ID))
                        .Rows.Select(r => r.Get<Selnoto.Classes.Job, Guid>(c => c.Quote.ID))
                        .Where(id => id != Guid.Empty)
                        .Distinct()
                        .ToArray();
                    
                    // An empty ID list is never passed to InList; instead the ID is compared with
                    // CoreUtils.FullGuid.
                    criteria.Add(matchingQuoteIds.Length == 0
                        ? FilterBuilder.IsEqualTo(Filter<Quote>.Where(x => x.ID), CoreUtils.FullGuid)
                        : FilterBuilder.InList(Filter<Quote>.Where(x => x.ID), matchingQuoteIds));
                    break;
            }
        }

        // Only a null sort gets the salesperson-then-number default; a sort the grid already holds
        // is kept.
        if (sort == null)
            sort = new SortOrder<Quote>(x => x.Salesperson.Name)
                .ThenBy(x => x.Number);

        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override DynamicGridColumns GenerateColumns()
    {
        DynamicGridColumns<Quote> columns = [];
        
        columns.Add(x => x.Salesperson.Name);
        columns.Add(x => x.Salesperson.Department);
        columns.Add(x => x.Number);
        columns.Add(x => x.QuoteDate);
        columns.Add(x => x.Customer.Code);
        columns.Add(x => x.Customer.Name);
        columns.Add(x => x.Title);
        columns.Add(x => x.Status.Description);
        columns.Add(x => x.ExTax);
        columns.Add(x => x.Tax);
        columns.Add(x => x.IncTax);

        return columns;
    }
    
    protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style) 
    {
        var result = new DynamicGridRowStyle(){ Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent) };
        var value = Properties.IncludeGST ? row.Get<Quote, double>(x => x.IncTax) : row.Get<Quote, double>(x => x.ExTax);

        // Bands are tested in order, so the limits must ascend. With the defaults and IncludeGST
        // on, an IncTax of 60000 fails the 50000 test and passes the 75000 test, so the row is
        // orange; 100000 or more gives green.
        if (value < Properties.RedLimit)
        {
            result.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 34, 34));
        }
        else if (value < Properties.OrangeLimit)
        {
            result.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 165, 000));
        }
        else if (value < Properties.YellowLimit)
        {
            result.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 235, 059));
        }
        else
        {
            result.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(124, 252, 000));
        }

        return result;
    }

    private void CreateMenu(DynamicMenuColumn menu, CoreRow row)
    {
        menu.AddItem("Refresh", PRS.Shared.Lucide.refresh_cw, _ => Refresh());
    }

    private DynamicMenuStatus GetStatus(CoreRow row)
    {
        return DynamicMenuStatus.Enabled;
    }

    /// <summary>
    /// A user-triggered reload of the data.
    /// </summary>
    public void Refresh()
    {
        Refresh(false, true);
    }

    public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
    {
    }

    public ResidentialDashboardProperties Properties { get; set; }

    public event LoadSettings<ResidentialDashboardProperties> LoadSettings;
    public event SaveSettings<ResidentialDashboardProperties> SaveSettings;
    
    /// <summary>
    /// Created with the dashboard so BuildHeader can add to it during Setup.
    /// </summary>
    public DashboardHeader Header { get; } = new();
}
