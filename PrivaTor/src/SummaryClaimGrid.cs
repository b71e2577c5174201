using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Syncfusion.Windows.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

/// <summary>
/// One row per scope job line: number, description, baseline, claim-to-date, claim
/// movement, approved amount and comment. Also shows material/labour/scope progress so the
/// claim sits alongside its P&C context.
/// </summary>
public class SummaryClaimGrid : DynamicItemsListGrid<InvoiceLine> 
{
    private ClaimEditContext? _context;

    /// <summary>
    /// When true the claim percentage and approved amount are locked read-only.
    /// </summary>
    public bool ReadOnly { get; set; }

    /// <summary>Raised whenever grid totals change — used to refresh the footer.</summary>
    public event EventHandler OnTotalsChanged = null!;

    private const int CommentWidth = 40;
    private const int NumberWidth = 80;
    private const int MaterialWidth = 100;
    private const int LabourWidth = 100;
    private const int ScopeWidth = 110;
    private const int PrevPercentWidth = 80;
    private const int PrevWidth = 110;
    private const int CurPercentWidth = 90;
    private const int ClaimWidth = 110;
    private const int ApprovedWidth = 110;

    /// <summary>
    /// Description gets whatever width is left over after the fixed columns. This is what
    /// lets the row fill the full window width instead of sitting crammed at the left with a
    /// huge empty field — the fixed columns only sum to ~930px, so on a 1400px window half
    /// the row was blank.
    /// </summary>
    private int _descriptionWidth = 200;
    private const int MinDescriptionWidth = 200;

    /// <summary>
    /// Must list every fixed-width column below. A column added without being counted here would
    /// push the row past the viewport.
    /// </summary>
    private const int OtherColumnsWidth = NumberWidth + MaterialWidth + LabourWidth + ScopeWidth
        + PrevPercentWidth + PrevWidth + CurPercentWidth + ClaimWidth + ApprovedWidth + CommentWidth;

    // ActualWidth includes the 1px vertical grid lines and — critically — the vertical
    // scrollbar, which is shown parked (greyed, width 0) even when the content fits. Budgeting
    // for its full width keeps the total under the viewport; otherwise the row is a few pixels
    // too wide and shows a needless horizontal scrollbar that only locks up once you scroll.
    private static readonly int GridChrome =
        (int)Math.Ceiling(SystemParameters.VerticalScrollBarWidth + 1.5) + 2;

    protected override void Init()
    {
        base.Init();

        // Fires when the grid's size actually changes — on open after layout and on every
        // window resize — so the description column re-fits the row.
        SizeChanged += (_, _) => AdjustDescriptionWidth();
    }

    private bool _adjustingWidth;

    private void AdjustDescriptionWidth()
    {
        // Re-entrancy guard: Refresh changes the layout and can raise SizeChanged again while this
        // call is still running. A non-positive ActualWidth means the grid isn't laid out yet.
        if (_adjustingWidth || ActualWidth <= 0) return;

        // The fixed columns total 930. With a 17px scrollbar the chrome is ceil(18.5)+2 = 21, so a
        // 1400px grid gives 1400 - 930 - 21 = 449. Narrow grids never go below 200.
        var width = Math.Max(MinDescriptionWidth,
            (int)ActualWidth - OtherColumnsWidth - GridChrome);

        // Dead-band so it settles instead of reloading on a pixel-level layout jitter.
        if (Math.Abs(width - _descriptionWidth) <= 2) return;

        _descriptionWidth = width;
        _adjustingWidth = true;
        try
        {
            // A width change is a layout change, not a data change — relayout only.
            Refresh(true, false);
        }
        finally
        {
            _adjustingWidth = false;
        }
    }

    /// <summary>
    /// Load the scope lines of a claim.
    /// 
    /// The rows are the claim's pre-built lines (see <see cref="ClaimEditContext"/>),
    /// so there's nothing to query — just display them alongside the scope's material/labour
    /// progress and the job's existing baselines and claims.
    /// </summary>
    public void SetContext(ClaimEditContext context)
    {
        _context = context;
        Items = context.Lines.ToList();
        // Raised directly so the footer shows the new lines' totals as soon as they load, before
        // any edit.
        OnTotalsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Value already claimed against this scope line, including earlier claims.</summary>
    private double Baseline(InvoiceLine line) => _context?.Baseline(line.Scope.ID) ?? 0;

    private double Materials(InvoiceLine line) => _context?.Materials(line.Scope.ID) ?? 0;
    private double Labour(InvoiceLine line) => _context?.Labour(line.Scope.ID) ?? 0;
    private static double ScopeValue(InvoiceLine line) => line.Scope.ExTax;

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        // Cleared after the base call so none of the base options survive; column selection stays
        // off because the column set is fixed.
        options.Clear();
        options.SelectColumns = false;
    }

    private static System.Windows.Media.ImageSource CommentIcon => Lucide.Get("message-circle", 2);

    // Faded when there's nothing to show — the column stays clickable so a comment can
    // still be added, it just reads as empty until it is. The filled icon appearing on
    // its own gives the same "has a comment" cue as a tooltip, at a glance.
    private const string FadedCommentColour = "#B0B7BC";
    private const string CommentIconName = "message-circle";
    
    private const double CommentIconMargin = 2;
    
    private static System.Windows.Media.ImageSource FadedCommentIcon =>
        Lucide.Get(CommentIconName, FadedCommentColour, CommentIconMargin);

    private System.Windows.Media.ImageSource? CommentImage(ObmeLor.Core.CoreRow? row)
    {
        // A null row has no comment to show, so it gets the faded icon.
        if (row == null) return FadedCommentIcon;
        
        var item = LoadItem(row);

        // A comment of only whitespace counts as empty.
        return string.IsNullOrWhiteSpace(item.Comment) ? FadedCommentIcon : CommentIcon;
    }

    /// <summary>
    /// Open the shared multi-line comment dialog and write the result back.
    /// </summary>
    private bool EditComment(ObmeLor.Core.CoreRow? row)
    {
        // Lines cannot be commented on while the grid is read-only or when there is no row.
        if (row == null || ReadOnly) return false;

        var item = LoadItem(row);
        var comment = item.Comment ?? "";

        if (TextBoxDialog.Execute($"Comment - {item.Scope.Description}", ref comment, true))
        {
            item.Comment = comment;
            
            UpdateRow(row, item, true);
            
            DoChanged();
        }
        
        // The row was already updated above, so false is returned whether or not the dialog was
        // accepted.
        return false;
    }

    /// <summary>
    /// Every edit path goes through DoChanged, so raising the totals event here keeps the footer in
    /// step with percent, approved and comment edits.
    /// </summary>
    protected override void Changed()
    {
        base.Changed();
        OnTotalsChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void Reload(Filters<InvoiceLine> criteria, Columns<InvoiceLine> columns,
        ref SortOrder<InvoiceLine> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override DynamicGridColumns GenerateColumns()
    {
        return new DynamicGridColumns();
    }

    protected override DynamicGridColumns LoadColumns()
    {
        // Cleared first so a relayout rebuilds the columns instead of appending duplicates.
        ActionColumns.Clear();

        ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : LoadItem(row).Scope.Number)
        {
            Position = DynamicActionColumnPosition.Left,
            HeaderText = "Number",
            Width = NumberWidth
        });
        
        // The width is read only when columns are built, so a new _descriptionWidth shows only
        // after AdjustDescriptionWidth calls Refresh.
        ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : LoadItem(row).Scope.Description)
        {
            Position = DynamicActionColumnPosition.Left,
            HeaderText = "Description",
            Width = _descriptionWidth
        });
        
        ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : Materials(LoadItem(row)))
        {
            Position = DynamicActionColumnPosition.Left,
            Format = "C2",
            HeaderText = "Material $",
            Width = MaterialWidth,
            GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => Materials(LoadItem(x))), "C2")
        });
        
        ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : Labour(LoadItem(row)))
        {
            Position = DynamicActionColumnPosition.Left,
            Format = "C2",
            HeaderText = "Labour $",
            Width = LabourWidth,
            GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => Labour(LoadItem(x))), "C2")
        });
        
        ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : ScopeValue(LoadItem(row)))
        {
            Position = DynamicActionColumnPosition.Left,
            Format = "C2",
            HeaderText = "Scope $",
            Width = ScopeWidth,
            GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => ScopeValue(LoadItem(x))), "C2")
        });
        
        ActionColumns.Add(new DynamicTextColumn(row =>
        {
            if (row == null) return null;

            var item = LoadItem(row);
            var scope = ScopeValue(item);
            // A zero scope shows 0% so there is no division by zero.
            return CoreUtils.IsEffectivelyEqual(scope, 0) ? 0 : Baseline(item) / scope * 100;
        })
        {
            Position = DynamicActionColumnPosition.Left,
            Format = "N1",
            HeaderText = "Prev %",
            Width = PrevPercentWidth
        });
        
        ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : Baseline(LoadItem(row)))
        {
            Position = DynamicActionColumnPosition.Left,
            Format = "C2",
            HeaderText = "Prev $",
            Width = PrevWidth,
            GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => Baseline(LoadItem(x))), "C2")
        });

        ActionColumns.Add(new DynamicTemplateColumn(row =>
        {
            var item = LoadItem(row);
            var scope = ScopeValue(item);

            // Cumulative %, derived from cumulative $ over scope.
            var pct = CoreUtils.IsEffectivelyEqual(scope, 0)
                ? 0
                : (Baseline(item) + item.ClaimAmount) / scope * 100;

            var textbox = new DoubleTextBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightYellow),
                BorderThickness = new Thickness(0),
                MinValue = 0,
                MaxValue = 100,
                Value = pct,
                IsEnabled = !ReadOnly,
            };

            textbox.ValueChanged += (_, e) =>
            {
                // Cumulative %. The claim amount is the movement over the baseline;
                // quantity stays 1 so the grid and imports carry dollars unambiguously.
                // The approved figure only tracks while nothing has been settled by hand.
                var value = Math.Min(100.0d, (double?)e.NewValue ?? 0);
                // Captured before ClaimAmount is overwritten, so the decision reflects the row as
                // it stood before this edit. Moving it below the assignment would test the new
                // claim instead.
                var follows = ClaimEditContext.ApprovedFollowsClaim(item);

                item.PercentComplete = value;
                var cumulative = scope * value / 100;
                // The claim is the movement over the baseline, not the cumulative figure. For
                // example, scope 10,000 at 40% gives a cumulative 4,000; with a baseline of 2,500
                // the claim is 1,500. A percent below the baseline's share gives a negative claim.
                item.ClaimAmount = cumulative - Baseline(item);
                item.Quantity = 1;

                if (follows)
                {
                    item.Amount = item.ClaimAmount;
                    item.ExTax = item.ClaimAmount;
                }

                // Passes false on every keystroke change and true once focus leaves (see
                // LostFocus), so the row's final update happens when editing ends.
                UpdateRow(row, item, false);

                DoChanged();
            };

            textbox.LostFocus += (_, _) => UpdateRow(row, item, true);

            return textbox;
        })
        {
            HeaderText = "Cur %",
            Width = CurPercentWidth,
        });
        
        ActionColumns.Add(new DynamicTextColumn(row => row == null ? null : LoadItem(row).ClaimAmount)
        {
            Format = "C2",
            HeaderText = "Claim $",
            Width = ClaimWidth,
            GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => LoadItem(x).ClaimAmount), "C2")
        });
        
        ActionColumns.Add(new DynamicTemplateColumn(row =>
        {
            var item = LoadItem(row);

            // Approved with no tax — ExTax = Amount is what the grid reads.
            var textbox = new DoubleTextBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightYellow),
                BorderThickness = new Thickness(0),
                NumberDecimalDigits = 2,
                Value = item.Amount,
                IsEnabled = !ReadOnly,
            };

            textbox.ValueChanged += (_, e) =>
            {
                var value = (double?)e.NewValue ?? 0;
                // Quantity is kept at 1 so Amount and ExTax carry the dollar figure directly,
                // matching the claim column's convention.
                item.Quantity = 1;
                // Setting Amount by hand is what makes the row stop following the claim on later
                // percent edits.
                item.Amount = value;
                item.ExTax = value;

                UpdateRow(row, item, false);

                DoChanged();
            };

            textbox.LostFocus += (_, _) => UpdateRow(row, item, true);

            return textbox;
        })
        {
            HeaderText = "Approved $",
            Width = ApprovedWidth,
            GetSummary = () => new DynamicGridCustomSummary(rows => rows.Sum(x => LoadItem(x).Amount), "C2")
        });
        
        // The column stays clickable even when empty, so a comment can still be added from the
        // faded icon.
        ActionColumns.Add(new DynamicImageColumn(CommentImage, EditComment)
        {
            Position = DynamicActionColumnPosition.Start,
            HeaderText = "",
            Width = CommentWidth,
            ToolTip = (column, row) => row == null 
                ? null 
                : column.TextToolTip(LoadItem(row).Comment is {} comment && !string.IsNullOrWhiteSpace(comment)
                    ? comment 
                    : "Click to add a comment")
        });
        
        // Every column is an action column, so no data columns are returned.
        return new DynamicGridColumns();
    }
}
