using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using Syncfusion.Windows.Shared;

namespace PrivaTor
{
    /// <summary>
    /// Page 1 — Summary. Hosts the editable scope-of-works grid and the claim totals matrix: a
    /// Scope of Works × Completed Value / Previous Claims / This Claim table whose figures flow
    /// back out of <see cref="SummaryClaimGrid"/> and into the header, and whose Retention row
    /// drives the claim's retained value.
    /// </summary>
    public partial class SummaryClaimPage : UserControl
    {
        /// <summary>A row of the matrix, in dollars.</summary>
        private readonly record struct GroupTotals(double Project, double Previous, double Current)
        {
            /// <summary>Project is the whole programme; Completed is Previous + This claim.</summary>
            public double Completed => Previous + Current;
        }

        private ClaimEditContext? _context;
        private bool _readOnly;

        /// <summary>The Retention row's editor — replaced on every rebuild.</summary>
        private DoubleTextBox? _retentionEditor;

        /// <summary>True while <see cref="RefreshRetention"/> is writing the editor, so it doesn't echo back.</summary>
        private bool _updatingRetention;

        /// <summary>The Total Claim row's cells, rewritten in place by <see cref="UpdateTotalRow"/>.</summary>
        private CellBoxes[]? _totalCells;

        /// <summary>The Sub Total row's figures, kept so the Total Claim row can be worked out without a rebuild.</summary>
        private GroupTotals _subtotal;

        /// <summary>The Maximum Retention cap — a cap, not a drawdown, so it never shows in This Claim.</summary>
        private double _retentionCap;

        /// <summary>Raised when the scope grid changed a total — the host refreshes the header.</summary>
        public event EventHandler? OnTotalsChanged;

        /// <summary>Raised when the Retention row was edited — the host refreshes the header and its totals.</summary>
        public event EventHandler? OnRetentionChanged;

        public SummaryClaimPage()
        {
            InitializeComponent();
            // A grid total change rebuilds the whole matrix before the host hears of it, so the
            // host reads figures that already match.
            ScopeGrid.OnTotalsChanged += ( _, _ ) =>
            {
                RefreshMatrix();
                OnTotalsChanged?.Invoke( this, EventArgs.Empty );
            };
        }

        /// <summary>Enables / disables editing of the scope grid and the retention editor.</summary>
        public bool ReadOnly
        {
            set
            {
                _readOnly = value;
                ScopeGrid.ReadOnly = value;
                // The editor is replaced on each rebuild. AddEditableCell also reads _readOnly, so
                // a rebuild after this keeps the same state.
                if( _retentionEditor != null )
                    _retentionEditor.IsEnabled = !value;
            }
        }

        public void LoadFrom( ClaimEditContext context )
        {
            _context = context;
            ScopeGrid.SetContext( context );
            // The matrix is drawn after the grid refresh, so the totals read the freshly loaded
            // lines.
            ScopeGrid.Refresh( true, true );
            RefreshMatrix();
        }

        /// <summary>Sums the scope groups matching <paramref name="predicate"/>.</summary>
        /// <param name="predicate">Selects the scope groups to total.</param>
        /// <param name="thisClaim">Projects a row's "this claim" amount — defaults to its claim; the Approved row uses its approved-to-date.</param>
        private GroupTotals TotalsFor( Func<JobScope, bool> predicate, Func<InvoiceLine, double>? thisClaim = null )
        {
            if( _context == null )
                return new GroupTotals( 0, 0, 0 );

            // By default This Claim is each line's claim amount. The Approved row passes the
            // line's Amount instead.
            thisClaim ??= ( InvoiceLine l ) => l.ClaimAmount;

            double project = _context.Scopes.Values.Where( predicate ).Sum( s => s.ExTax );
            // Previous claims come from the context's baseline per scope rather than from the
            // working lines, so edits in the grid only ever move the Current column.
            double previous = _context.Scopes.Values.Where( predicate ).Sum( s => _context.Baseline( s.ID ) );
            // Lines whose scope is not in the live scope map are dropped. They count in no row, so
            // the Sub Total can fall short of the sum of all lines.
            double current = _context.Lines
                .Where( l => _context.Scopes.TryGetValue( l.Scope.ID, out var s ) && predicate( s ) )
                .Sum( thisClaim );
            return new GroupTotals( project, previous, current );
        }

        /// <summary>
        /// (Re)draws the totals matrix from the working lines and the live scopes. Runs after every spreadsheet
        /// rebuild, so the grid is re-read each time — its editor and grid are replaced on a rebuild.
        /// </summary>
        private void RefreshMatrix()
        {
            // The old editor and total cells belong to the grid about to be discarded. They are
            // cleared first so RefreshRetention and UpdateTotalRow never write into detached
            // controls, including when the context is null and nothing is rebuilt.
            _retentionEditor = null;
            _totalCells = null;

            if( _context == null ) { MatrixHost.Child = null; return; }

            var contract = TotalsFor( s => !ClaimEditContext.IsVariation( s.Type ) );
            var variations = TotalsFor( s => ClaimEditContext.IsVariation( s.Type ) );
            // Sub Total is summed column by column, so its Completed equals the sum of the two
            // groups' Completed values.
            var subtotal = new GroupTotals( contract.Project  + variations.Project,
                                            contract.Previous + variations.Previous,
                                            contract.Current  + variations.Current );
            // Approved to date is already stated on each invoice line — the figure the contractor is owed.
            var approved = TotalsFor( _ => true, l => l.Amount );
            // Retention cap is a percentage of the project value, with variations included only
            // when the job's retention says so. Example: contract 200,000, variations 50,000,
            // Maximum 5 → 10,000 without variations, 12,500 with them.
            double retainCap = ( _context.Job.Retention.IncludeVariations ? subtotal.Project : contract.Project )
                               * _context.Job.Retention.Maximum / 100;
            double retainedToDate = _context.Invoice.Retained;
            // Previous is pinned to zero and Project holds the cap, so the row's Completed column
            // equals the retained value. Previous claims never add to retention here.
            var retention = new GroupTotals( retainCap, Previous: 0, Current: retainedToDate );
            // Total Claim subtracts the cap from the project column but the retained value from
            // This Claim. These are two different figures, and UpdateTotalRow must apply the same
            // split.
            var total = new GroupTotals( subtotal.Project - retention.Project,
                                         subtotal.Previous,
                                         subtotal.Current - retainedToDate );

            // Kept so the Total Claim row can be re-worked when only Retention changes, without a full rebuild.
            _subtotal      = subtotal;
            _retentionCap = retainCap;

            var grid = new Grid { Margin = new Thickness( 5 ) };
            // There is one label column, sized to fit, followed by four value columns that share
            // the rest of the width equally.
            for( int i = 0; i < 5; i++ )
                grid.ColumnDefinitions.Add( new ColumnDefinition { Width = i == 0 ? GridLength.Auto : new GridLength( 1, GridUnitType.Star ) } );
            // There is a header row followed by six figure rows: Contract, Variations, Sub Total,
            // Approved, Retention and Total Claim.
            for( int i = 0; i < 7; i++ )
                grid.RowDefinitions.Add( new RowDefinition { Height = GridLength.Auto } );

            AddHeader( grid, 0, "" );
            AddHeader( grid, 1, "Scope of Works" );
            AddHeader( grid, 2, "Completed Value" );
            AddHeader( grid, 3, "Previous Claims" );
            AddHeader( grid, 4, "This Claim" );

            AddRow( grid, 1, "Contract",  contract,  showPercent: true );
            AddRow( grid, 2, "Variations", variations, showPercent: true );
            AddRow( grid, 3, "Sub Total", subtotal, showPercent: true, bold: true );
            AddRow( grid, 4, "Approved",  approved, showPercent: true, bold: true );
            // The one editable row: This Claim here is the retention withheld. The other cells stay read-only.
            var retentionRow = AddRow( grid, 5, "Retention", retention, showPercent: false, onCurrentEdited: RetentionEdited );
            // Index 3 is the This Claim column. On the Retention row only that cell is built by
            // AddEditableCell, so it alone has an Editor.
            _retentionEditor = retentionRow[ 3 ].Editor;
            _totalCells = AddRow( grid, 6, "Total Claim", total,
                                  showPercent: true,
                                  bold: true );

            MatrixHost.Child = grid;
        }

        private static void AddHeader( Grid grid, int col, string text )
        {
            var tb = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.DemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness( 4, 2, 4, 4 ),
            };
            Grid.SetRow( tb, 0 ); Grid.SetColumn( tb, col );
            grid.Children.Add( tb );
        }

        /// <summary>
        /// One matrix row. The four value columns each get a two-cell panel — the dollar figure, then the
        /// percentage of the project beside it — so they line up under one another. <paramref name="showPercent"/>
        /// drops the percentage everywhere for a row where it would restate the dollar column — the Retention row.
        ///
        /// <para>
        /// <paramref name="onCurrentEdited"/>, when given, makes that row's This Claim cell a live editor instead
        /// of a read-only figure and marks the cell yellow rather than white — the editor's own cue that a cell takes
        /// input. Only Retention edits; every other row leaves it null and stays read-only.
        /// </para>
        /// </summary>
        private CellBoxes[] AddRow( Grid grid, int row, string label, GroupTotals t, bool showPercent, bool bold = false, Action<double>? onCurrentEdited = null )
        {
            var header = new TextBlock
            {
                Text = label,
                FontWeight = bold ? FontWeights.DemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness( 4, 2, 8, 2 ),
            };
            Grid.SetRow( header, row ); Grid.SetColumn( header, 0 );
            grid.Children.Add( header );

            // Kept so the total row can be refreshed in place instead of the whole matrix being rebuilt.
            var boxes = new CellBoxes[ 4 ];
            // Project against itself reads 100% whenever the project is non-zero. It keeps every
            // percentage column the same width.
            boxes[ 0 ] = AddCell( grid, row, 1, t.Project,   showPercent ? Pct( t.Project,   t.Project ) : null, bold );
            boxes[ 1 ] = AddCell( grid, row, 2, t.Completed, showPercent ? Pct( t.Completed, t.Project ) : null, bold );
            boxes[ 2 ] = AddCell( grid, row, 3, t.Previous,  showPercent ? Pct( t.Previous,  t.Project ) : null, bold );
            // An editable cell gets no percentage box, so SetCell leaves it alone and no
            // percentage is ever shown beside the retention editor.
            boxes[ 3 ] = onCurrentEdited != null
                         ? AddEditableCell( grid, row, 4, t.Current, onCurrentEdited )
                         : AddCell( grid, row, 4, t.Current, showPercent ? Pct( t.Current, t.Project ) : null, bold );
            return boxes;
        }

        /// <summary>
        /// A zero project gives 0% rather than dividing by zero. This matters for empty groups such
        /// as a job with no variations.
        /// </summary>
        private static double Pct( double value, double denom ) => denom == 0 ? 0 : value / denom * 100;

        /// <summary>The read-only value box for one <see cref="AddRow"/> cell.</summary>
        private static CellBoxes AddCell( Grid grid, int row, int col, double value, double? percent, bool bold )
        {
            var cell = NewCellPanel( grid, row, col );
            var cellBoxes = new CellBoxes
            {
                Value = MakeReadOnlyBox( value.ToString( "C2" ), bold ),
            };
            Grid.SetColumn( cellBoxes.Value, 0 );
            cell.Children.Add( cellBoxes.Value );

            if( percent.HasValue )
            {
                cellBoxes.Percent = MakeReadOnlyBox( percent.Value.ToString( "N1" ) + "%", bold );
                Grid.SetColumn( cellBoxes.Percent, 1 );
                cell.Children.Add( cellBoxes.Percent );
            }
            return cellBoxes;
        }

        /// <summary>
        /// A live editor for This Claim on the Retention row — the one cell a user sets. Seeded with the current
        /// retained value and pushed to <paramref name="onEdited"/> on every change, so the claim totals re-sum
        /// against whatever is typed.
        /// </summary>
        private CellBoxes AddEditableCell( Grid grid, int row, int col, double value, Action<double> onEdited )
        {
            var panel = NewCellPanel( grid, row, col );
            var box = new DoubleTextBox
            {
                Value = value,
                NumberDecimalDigits = 2,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness( 1 ),
                Background = System.Windows.Media.Brushes.LightYellow,
                Margin = new Thickness( 3, 3, 0, 0 ),
                Padding = new Thickness( 3, 3, 3, 3 ),
                IsEnabled = !_readOnly,
            };
            box.ValueChanged += ( _, _ ) =>
            {
                if( _updatingRetention ) return;
                // An empty editor reports null. This is stored as zero retained, which raises the
                // Total Claim's This Claim back to the full Sub Total.
                onEdited( box.Value ?? 0 );
            };
            Grid.SetColumn( box, 0 );
            panel.Children.Add( box );
            return new CellBoxes { Editor = box };
        }

        /// <summary>One matrix cell's panel — a dollar column beside a 50px percentage column on a shared row.</summary>
        private static Grid NewCellPanel( Grid grid, int row, int col )
        {
            var cell = new Grid { Margin = new Thickness( 4, 1, 4, 1 ) };
            cell.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) } );
            // The fixed 50px percentage column keeps percentages aligned down every row, whether
            // or not a row shows them.
            cell.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 50 ) } );
            Grid.SetRow( cell, row ); Grid.SetColumn( cell, col );
            grid.Children.Add( cell );
            return cell;
        }

        /// <summary>The value, percentage and editor boxes standing for one matrix cell.</summary>
        private sealed class CellBoxes
        {
            public TextBox? Value;
            public TextBox? Percent;
            public DoubleTextBox? Editor;
        }

        /// <summary>
        /// An edit from the Retention row: write it on the claim, then recompute the Total Claim row in place —
        /// and refresh the header's net-to-be-invoiced figure so the rest of the page stays in step with it.
        /// </summary>
        private void RetentionEdited( double value )
        {
            if( _context == null ) return;
            // The claim is written before the total row is reworked, because UpdateTotalRow reads
            // Retained from the invoice and not from the edited value.
            _context.Invoice.Retained = value;
            UpdateTotalRow();
            OnRetentionChanged?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// Pushes the claim's retained value into the Retention row's editor without raising a rebuild, so the
        /// field never shows a stale number.
        /// </summary>
        public void RefreshRetention()
        {
            if( _context == null ) return;
            if( _retentionEditor != null )
            {
                // The flag suppresses the editor's ValueChanged handler, so writing the claim's
                // own value back does not re-enter RetentionEdited and raise OnRetentionChanged
                // again.
                _updatingRetention = true;
                _retentionEditor.Value = _context.Invoice.Retained;
                _updatingRetention = false;
            }
            // The total row is reworked even when no editor exists. It is a no-op only while the
            // total cells are null.
            UpdateTotalRow();
        }

        /// <summary>
        /// Rewrites the Total Claim row's four cells from the Sub Total minus the current retained. Only valid once
        /// the cells exist, so it's a no-op when the matrix hasn't been built yet.
        /// </summary>
        private void UpdateTotalRow()
        {
            // Both _subtotal and _retentionCap come from the last RefreshMatrix. A retention
            // change alone does not move them, so no rebuild is needed.
            if( _context == null || _totalCells == null ) return;
            var total = new GroupTotals( _subtotal.Project - _retentionCap,
                                         _subtotal.Previous,
                                         _subtotal.Current - _context.Invoice.Retained );
            SetCell( _totalCells[ 0 ], total.Project,   Pct( total.Project,   total.Project ) );
            SetCell( _totalCells[ 1 ], total.Completed, Pct( total.Completed, total.Project ) );
            SetCell( _totalCells[ 2 ], total.Previous,  Pct( total.Previous,  total.Project ) );
            SetCell( _totalCells[ 3 ], total.Current,   Pct( total.Current,   total.Project ) );
        }

        /// <summary>Re-writes one matrix cell's dollar and percentage boxes.</summary>
        private static void SetCell( CellBoxes cell, double value, double percent )
        {
            if( cell.Value != null ) cell.Value.Text = value.ToString( "C2" );
            // The Percent box is null on rows built with showPercent false, so such rows keep
            // showing dollars only.
            if( cell.Percent != null ) cell.Percent.Text = percent.ToString( "N1" ) + "%";
        }

        private static TextBox MakeReadOnlyBox( string text, bool bold ) => new()
        {
            Text = text,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            FontWeight = bold ? FontWeights.DemiBold : FontWeights.Normal,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new Thickness( 1 ),
            Background = System.Windows.Media.Brushes.White,
            Margin = new Thickness( 3, 3, 0, 0 ),
            Padding = new Thickness( 3, 3, 3, 3 ),
        };
    }
}
