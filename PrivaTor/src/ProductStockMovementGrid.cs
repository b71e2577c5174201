/*
 * Shows the stock movements of one location and batch in an editable, filterable grid with icon
 * columns for attached documents and posting status. Each reload turns the Location, Batch, date
 * range and show-all toggle into filters and sorts the rows newest first. Rows flagged as system
 * movements are greyed out, using a column index that is cached per refresh. Deleting a row
 * deletes every loaded movement that shares its transaction. The grid also serves as a data model
 * source built from the IDs of the selected rows.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xceed.Wpf.Toolkit.Primitives;
namespace PrivaTor
{
    public class ProductStockMovementGrid : DynamicDataGrid<StockMovement>, IDataModelSource, ISpecificGrid
    {
        public static readonly DependencyProperty AllowNullLocationProperty = DependencyProperty.Register("AllowNullLocation", typeof(bool), typeof(ProductStockMovementGrid), new UIPropertyMetadata(null));

        public static readonly DependencyProperty AllowNullBatchProperty = DependencyProperty.Register("AllowNullBatch", typeof(bool), typeof(ProductStockMovementGrid), new UIPropertyMetadata(null));
        private static readonly ImageSource post = PRS.Shared.Lucide.circle_dollar_sign;
        private static readonly ImageSource tick = PRS.Shared.Lucide.check_circle;
        private static readonly ImageSource warning = PRS.Shared.Lucide.circle_alert;
        private static readonly ImageSource refresh = PRS.Shared.Lucide.refresh_cw;
        private Button AllButton;
        /// <summary>
        /// When true, Reload adds no filter on System; ToggleAllTransations flips it and keeps the
        /// button caption in step.
        /// </summary>
        private bool bShowAll = true;
        private readonly ImageSource docs = PRS.Shared.Lucide.png;
        /// <summary>
        /// DateTime.MinValue means no lower bound; Reload adds a date filter only when this differs
        /// from it.
        /// </summary>
        public DateTime StartDate {
            get;
            set;
        }
        = DateTime.MinValue;
        /// <summary>
        /// DateTime.MaxValue means no upper bound; any other value includes the whole of that
        /// calendar day.
        /// </summary>
        public DateTime EndDate {
            get;
            set;
        }
        = DateTime.MaxValue;
        public ProductStockMovementGrid() : base()
        {
            ColumnsTag = "StockMovementGrid";
        }
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }
        /// <summary>
        /// Index of the System column in the loaded table. -1 means not found yet; it is reset
        /// before each refresh and looked up again on the first styled row.
        /// </summary>
        int syscolumn = -1;
        protected override void Init()
        {
            base.Init();

            // The row callbacks below read these fields (System, Documents, Batch.ID,
            // PostedStatus, PostedNote) by expression, so they are registered here rather than
            // left out of the query.
            HiddenColumns.Add(x => x.System);
            HiddenColumns.Add(x => x.Transaction);
            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Location.ID);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Dimensions.Unit.ID);
            HiddenColumns.Add(x => x.Dimensions.UnitSize);
            ActionColumns.Add(new DynamicImageColumn(DocumentsImage, DocumentsClick) { Position = DynamicActionColumnPosition.Left });
            HiddenColumns.Add(x => x.Documents);
            HiddenColumns.Add(x => x.Batch.ID);
            HiddenColumns.Add(x => x.Batch.Type);
            HiddenColumns.Add(x => x.JobRequisitionItem.Requisition.Number);

            // The caption matches the starting value of bShowAll, which is true.
            AllButton = AddButton("Hide System", null, ToggleAllTransations);

            HiddenColumns.Add(x => x.PostedStatus);
            HiddenColumns.Add(x => x.PostedNote);

            // Clears the cached System column index, since the table's columns may differ after a
            // refresh.
            BeforeRefresh += StockMovementGrid_BeforeRefresh;

            ActionColumns.Add(new DynamicImageColumn(Posted_Image, null)
            {
                ToolTip = Posted_ToolTip
            }
                );
        }

        /// <summary>
        /// A null row gives the header tooltip. Failed and RepostRequired rows add the stored
        /// PostedNote to their text, and any other status reads as not posted.
        /// </summary>
        private FrameworkElement Posted_ToolTip(DynamicActionColumn column, CoreRow row)
        {
            if (row == null)
                return column.TextToolTip("Stock Movement Processed Status");
            return row.Get<StockMovement, PostedStatus>(x => x.PostedStatus) switch
            {
                PostedStatus.Failed => column.TextToolTip("Post failed: " + row.Get<StockMovement, string>(x => x.PostedNote)),
                PostedStatus.RepostRequired => column.TextToolTip("Repost required: " + row.Get<StockMovement, string>(x => x.PostedNote)),
                PostedStatus.Processed => column.TextToolTip("Processed"),
                _ => column.TextToolTip("Not posted yet")
            };
        }

        /// <summary>
        /// A null row gives the header icon. Statuses without a case get no image, so an unposted
        /// row shows an empty cell.
        /// </summary>
        private ImageSource Posted_Image(CoreRow row)
        {
            if (row == null)
                return post;
            return row.Get<StockMovement, PostedStatus>(x => x.PostedStatus) switch
            {
                PostedStatus.Failed => warning,
                PostedStatus.Processed => tick,
                PostedStatus.RepostRequired => refresh,
                _ => null
            };
        }

        /// <summary>
        /// Does nothing unless the row's Documents count is non-zero. It then loads the batch
        /// documents whose Entity.ID equals the row's Batch.ID and opens them in a DocumentEditor,
        /// and always returns false.
        /// </summary>
        private bool DocumentsClick(CoreRow arg)
        {
            if (arg != null && arg.Get<StockMovement, int>(x => x.Documents) != 0)
            {
                StockMovementBatchDocument[] documents;
                // The wait cursor covers only the server query, not the dialog.
                using (new WaitCursor())
                {
                    var transactionID = arg.Get<StockMovement, Guid>(x => x.Batch.ID);
                    documents = Client.Query<StockMovementBatchDocument>(FilterBuilder.IsEqualTo<StockMovementBatchDocument, Guid>(Filter<StockMovementBatchDocument>.Where(x => x.Entity.ID), transactionID), DocumentEditor.RequiredColumns<StockMovementBatchDocument>()).ToArray<StockMovementBatchDocument>();
                }

                if (documents.Length > 0)
                {
                    var items = documents.Cast<IEntityDocument>().ToArray();
                    DocumentEditor editor = new DocumentEditor(items);
                    // Saving in the editor depends on the CanSaveFactoryFloorDrawings permission,
                    // checked each time the dialog opens.
                    editor.SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>();
                    editor.ShowDialog();
                }
                else
                {
                    MessageBox.Show("No Documents Available!");
                }
            }
            return false;
        }

        /// <summary>
        /// The header (null row) always shows the icon; a data row shows it only when its Documents
        /// count is above zero.
        /// </summary>
        private ImageSource DocumentsImage(CoreRow arg)
        {
            if (arg == null)
                return docs;
            else
            {
                var documents = arg.Get<Delivery, int>(x => x.Documents);
                if (documents > 0)
                    return docs;
                else
                    return null;
            }
        }

        public override DynamicGridColumns GenerateColumns()
        {
            return StockMovementGrid.StandardColumns();
        }

        public IStockLocation Location
        {
            get;
            set;
        }

        public bool AllowNullLocation
        {
            get
            {
                return (bool)GetValue(ProductStockMovementGrid.AllowNullLocationProperty);
            }
            set
            {
                SetValue(ProductStockMovementGrid.AllowNullLocationProperty, value);
            }
        }

        public IStockMovementBatch Batch
        {
            get;
            set;
        }

        public bool AllowNullBatch
        {
            get
            {
                return (bool)GetValue(ProductStockMovementGrid.AllowNullBatchProperty);
            }
            set
            {
                SetValue(ProductStockMovementGrid.AllowNullBatchProperty, value);
            }
        }

        private bool ToggleAllTransations(Button arg1, CoreRow[] arg2)
        {
            this.bShowAll = !this.bShowAll;
            this.AllButton.Content = this.bShowAll ? "Hide System" : "Show All";
            return true;
        }

        protected override void Reload(Filters<StockMovement> criteria, Columns<StockMovement> columns, ref SortOrder<StockMovement> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // With AllowNullLocation off, a missing location or one with an empty ID adds a None
            // filter, so nothing loads. With it on and a location set, rows are matched on its ID,
            // even when that ID is Guid.Empty. With it on and no location, no location filter is
            // added.
            if (!this.AllowNullLocation && (this.Location == null || this.Location.ID == Guid.Empty))
                criteria.Add(new Filter<StockMovement>().None());
            else if (this.Location != null)
                criteria.Add(FilterBuilder.IsEqualTo<StockMovement, Guid>(Filter<StockMovement>.Where<Guid>(x => x.Location.ID), this.Location.ID));
            // Same three cases as the location filter, applied to Batch and AllowNullBatch.
            if (!this.AllowNullBatch && (this.Batch == null || this.Batch.ID == Guid.Empty))
                criteria.Add(new Filter<StockMovement>().None());
            else if (this.Batch != null)
                criteria.Add(FilterBuilder.IsEqualTo<StockMovement, Guid>(Filter<StockMovement>.Where<Guid>(x => x.Batch.ID), this.Batch.ID));
            // Hides system movements only after the toggle has switched to "Show All" mode.
            if (!this.bShowAll)
                criteria.Add(FilterBuilder.IsEqualTo<StockMovement, bool>(Filter<StockMovement>.Where<bool>(x => x.System), new bool?(false)));

            if (!DateTime.Equals(this.StartDate, DateTime.MinValue))
            {
                criteria.Add(FilterBuilder.IsGreaterThanOrEqualTo<StockMovement>(Filter<StockMovement>.Where<DateTime>(x => x.Date), this.StartDate));
            }

            // Adding a day to the date part makes the upper bound inclusive. An EndDate at 15:30
            // on some day still keeps movements at 23:59 that day, because the bound is midnight
            // at the start of the next day.
            if (!DateTime.Equals(this.EndDate, DateTime.MaxValue))
            {
                criteria.Add(FilterBuilder.IsLessThan<StockMovement>(Filter<StockMovement>.Where<DateTime>(x => x.Date), this.EndDate.Date.AddDays(1)));
            }
            // Overrides any sort passed in: newest first, and within the same Date, false sorts
            // before true, so non-system rows come before system rows.
            sort = new SortOrder<StockMovement>(x => x.Date, SortDirection.Descending).ThenBy(x => x.System, SortDirection.Ascending);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override StockMovement CreateItem()
        {
            var result = base.CreateItem();
            // New movements take the grid's current location, or Guid.Empty when none is set.
            result.Location.ID = this.Location != null ? this.Location.ID : Guid.Empty;
            return result;
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            // With an empty selection, the user gets a prompt and nothing is deleted.
            if (!rows.Any())
            {
                MessageBox.Show("Please select an item first!");
                return;
            }
            // Deletion works per transaction. Every movement whose Transaction matches a selected
            // row is looked up on the server by ID.
            var transactionIds = rows.Select(x => x.Get<StockMovement, Guid>(x => x.Transaction)).Distinct().ToArray();
            var allIDs = Client.Query<StockMovement>(
                FilterBuilder.InList(Filter<StockMovement>.Where(x => x.Transaction), transactionIds),
                Columns.None<StockMovement>().Add(x => x.ID)
                ).Rows.Select(x => x.Get<StockMovement, Guid>(x => x.ID)).ToHashSet();

            // Only rows already loaded in Data are passed on. Matching movements hidden by the
            // current filters, for example system rows when "Show All" is off, are not deleted
            // here.
            base.DeleteItems(Data.Rows.Where(x => allIDs.Contains(x.Get<StockMovement, Guid>(x => x.ID))).ToArray()); 
        }

        public event DataModelUpdateEvent OnUpdateDataModel;
        private void StockMovementGrid_BeforeRefresh(object sender, BeforeRefreshEventArgs args)
        {
            syscolumn = -1;
        }

        protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style)
        {
            var result = base.GetRowStyle(row, style);

            // The lookup runs only once per refresh; later rows reuse the cached index.
            if (syscolumn == -1)
            {
                var column = row.Table.Columns.FirstOrDefault(x => x.ColumnName.Equals(nameof(StockMovement.System)));
                syscolumn = row.Table.Columns.IndexOf(column);
            }
            
            // object.Equals compares the stored System value with true, so a null or false value
            // keeps the base style.
            if(object.Equals(row.Values[syscolumn], true))
            {
                // System rows replace the base style completely with grey italic text on a
                // Gainsboro background.
                result = new DynamicGridRowStyle()
                {
                    Foreground = new SolidColorBrush(Colors.Gray),
                    FontStyle = FontStyles.Italic,
                    Background = new SolidColorBrush(Colors.Gainsboro)
                };
                return result;
            }
            return result;
        }
        public string SectionName
        {
            get
            {
                return "Stock Movements";
            }
        }

        public DataModel DataModel(global::ObmeLor.Core.Selection selection)
        {
            // Turns the IDs of the rows in the given selection into an InList filter, so the data
            // model covers only those movements.
            Guid[] data = this.ExtractValues<Guid>(x => x.ID, selection).ToArray<Guid>();
            return new BaseDataModel<StockMovement>(FilterBuilder.InList<StockMovement, Guid>(Filter<StockMovement>.Where<Guid>(x => x.ID), data), null, null);
        }
    }
}
