/*
 * Shows the stock holdings of one stock area as cards and lets the user issue stock from a card to
 * the current manufacturing packet's job, or record a return. Reload filters holdings by Area and,
 * at the same time, loads the image documents for those holdings' products into _images. The row
 * callback waits for the images before passing rows on, so the cards built by PackTemplate can
 * look up each product image in that shared dictionary. Pressing a card's button runs UseStock,
 * which asks for a requisition and quantity, builds the movements, stamps them with today's batch
 * from CheckStockMovementBatch, saves them and then patches the row's Units and Available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class FactoryPackGrid : DynamicDataGrid<StockHolding>
    {
        /// <summary>
        /// When null, Reload matches no holdings and no images, so it must be set before a refresh
        /// to show anything.
        /// </summary>
        public StockArea? Area { get; set; }
        /// <summary>
        /// UseStock refuses to proceed while this is null; its Setout.Job decides whether a
        /// transfer is needed and which job receives the usage.
        /// </summary>
        public ManufacturingPacket? CurrentPacket { get; set; }

        /// <summary>
        /// Maps an image document ID to its raw bytes. It is refilled on each reload that returns
        /// rows and is read by the GuidToImageSourceConverter bound in PackTemplate.
        /// </summary>
        private readonly Dictionary<Guid, byte[]> _images = new();

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after base.DoReconfigure discards whatever options the base set. The row
            // height of 85 gives each card room for its three text rows.
            options.Clear();

            RowHeight = 85;
        }

        protected override DynamicGridColumns LoadColumns()
        {
            // No ordinary data columns are shown; all visible content comes from the template
            // column added in the constructor, while HiddenColumns still make the needed fields
            // load.
            return new DynamicGridColumns();
        }
        
        protected override void Reload(Filters<StockHolding> criteria, Columns<StockHolding> columns, ref SortOrder<StockHolding> sort,
            CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            // The image query starts on a worker thread before the holdings query so both run
            // together. With an Area set, it selects Documents whose ID is among the product image
            // IDs of holdings in that area, loading only ID and Data.
            var imagetask = Task.Run(() =>
            {
                // A None filter returns an empty result while keeping the task's result type, so
                // the rest of Reload needs no null check.
                if (Area is null)
                    return new Client<Document>().Query(new Filter<Document>().None());
                
                return new Client<Document>().Query(
                    FilterBuilder.InQuery<Document, Guid, StockHolding>(Filter<Document>.Where(x => x.ID), FilterBuilder.IsEqualTo<StockHolding, Guid>(Filter<StockHolding>.Where(x => x.Location.Area.ID), Area.ID), x => x.Product.Image.ID),
                        Columns.None<Document>().Add(x => x.ID).Add(x => x.Data));
            });
            
            
            // The holdings filter uses the same area condition as the image query, so the images
            // and the rows cover the same set of holdings.
            criteria.Add(Area is null ? new Filter<StockHolding>().None() : FilterBuilder.IsEqualTo<StockHolding, Guid>(Filter<StockHolding>.Where(x => x.Location.Area.ID), Area.ID));
            
            base.Reload(criteria, columns, ref sort, token, (o, e) =>
            {

                // When no table comes back, the image task is not awaited and _images keeps its
                // previous contents; the callback still passes the error on.
                if (o is not null)
                {
                    Task.WaitAll(imagetask);
                    
                    // Clearing before refilling drops images from a previously shown area.
                    _images.Clear();
                    imagetask.Result.LoadDictionary<Document, Guid, byte[]>( _images, x => x.ID, x => x.Data);
                }
            
                // Rows are handed on only after _images is filled, because the cards built from
                // these rows read the dictionary when their image bindings resolve.
                action.Invoke(o, e);
            });
        }


        /// <summary>
        /// Places one centred horizontal row of labels in the given grid cell, one label per
        /// binding expression and in the order given. The labels are bound OneTime, so each reads
        /// its value once, when the card is built.
        /// </summary>
        private void CreateStackPanel(Grid grid, int row, int column, FontWeight weight, params System.Linq.Expressions.Expression<Func<StockHolding, object>>[] bindings)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            
            panel.SetValue(Grid.RowProperty, row);
            panel.SetValue(Grid.ColumnProperty, column);

            foreach (var binding in bindings)
            {
                var label = new Label
                {
                    Margin = new Thickness(5, 0, 0, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontWeight = weight
                };
                label.Bind(ContentProperty, binding, DataMode: BindingMode.OneTime);
                panel.Children.Add(label);
            }
            grid.Children.Add(panel);
        }
        
        /// <summary>
        /// Builds the card for one row on a grid. Column 0 is a 28px strip with the location code
        /// rotated to read bottom to top, column 1 is a 1px divider, column 2 is a 90px image,
        /// column 3 takes the remaining width for three equal-height text rows, and column 4 is a
        /// 70px quantity button. At the 85px row height, each text row gets about a third of the
        /// card's height.
        /// </summary>
        private FrameworkElement PackTemplate(CoreRow row)
        {
           
            var grid = new Grid();
            
            grid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});
            grid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});
            grid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});
            
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(28, GridUnitType.Pixel)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Pixel)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(90, GridUnitType.Pixel)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(70, GridUnitType.Pixel)});
            
            var label = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center ,
                VerticalAlignment = VerticalAlignment.Center,
                LayoutTransform = new RotateTransform(-90)
            };
            label.Bind(ContentProperty, (StockHolding x) => x.Location.Code, DataMode: BindingMode.OneTime);
            
            label.SetValue(Grid.RowProperty, 0);
            label.SetValue(Grid.RowSpanProperty, 3);
            label.SetValue(Grid.ColumnProperty, 0);
            grid.Children.Add(label);
            
            var border = new Border
            {
                BorderThickness = new Thickness(0.75),
                BorderBrush = new SolidColorBrush(Colors.DarkGray),
            };
            border.SetValue(Grid.RowProperty, 0);
            border.SetValue(Grid.RowSpanProperty, 3);
            border.SetValue(Grid.ColumnProperty, 1);
            grid.Children.Add(border);

            var image = new Image
            {
                Stretch = Stretch.Uniform,
                Margin = new Thickness(5)
            };
            // The converter resolves Product.Image.ID through _images, which Reload filled before
            // handing the rows on.
            image.Bind(Image.SourceProperty, (StockHolding x) => x.Product.Image.ID, new GuidToImageSourceConverter{Images = _images}, DataMode: BindingMode.OneTime);
            
            
            image.SetValue(Grid.RowProperty, 0);
            image.SetValue(Grid.RowSpanProperty, 3);
            image.SetValue(Grid.ColumnProperty, 2);
            grid.Children.Add(image);
            
            // Text rows from top to bottom: bold product code and name; unit size, style code and
            // style description; job number and job name.
            CreateStackPanel(grid, 0, 3, FontWeights.Bold, x => x.Product.Code, x => x.Product.Name);
            CreateStackPanel(grid, 1, 3, FontWeights.Normal, x => x.Dimensions.UnitSize, x => x.Style.Code, x=> x.Style.Description);
            CreateStackPanel(grid, 2, 3, FontWeights.Normal, x=>x.Job.JobNumber, x=>x.Job.Name);
            
            var qtypanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            
            var qty = new Label { FontSize = 16, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center};
            // Units are shown with two decimals; for example, 3 is shown as 3.00.
            qty.Bind(ContentProperty, (StockHolding x) => x.Units, StringFormat: "{0:F2}", DataMode: BindingMode.OneTime);
            qtypanel.Children.Add(qty);
            var use = new Label{ HorizontalAlignment = HorizontalAlignment.Center , Content = "Use"};
            qtypanel.Children.Add(use);
            
            
            
            var button = new Button
            {
                Margin = new Thickness(5),
                 Content = qtypanel,
            };
            button.Bind(Image.SourceProperty, (StockHolding x) => x.ID, new GuidToImageSourceConverter{Images = _images}, DataMode: BindingMode.OneTime);
            
            button.SetValue(Grid.RowProperty, 0);
            button.SetValue(Grid.RowSpanProperty, 4);
            button.SetValue(Grid.ColumnProperty, 4);
            // The click acts on the row of the card the button sits on.
            button.Tag = row;
            // UseStock reads this Tag first and falls back to the selected row only when no
            // CoreRow is attached.
            button.Click += UseStock;
            grid.Children.Add(button);
            
            return grid;
        }

        /// <summary>
        /// The template column that holds every card; the constructor creates it with PackTemplate
        /// as its builder.
        /// </summary>
        private readonly DynamicActionColumn _holding;

        /// <summary>
        /// The hidden columns make these fields load for every row even though no column displays
        /// them. PackTemplate's bindings and the StockHolding rebuilt by ToObject in UseStock and
        /// ReplaceStock carry only fields loaded here, so removing one leaves a card label empty or
        /// a movement without that value.
        /// </summary>
        public FactoryPackGrid()
        {
            HiddenColumns.Add(x => x.ID);
            
            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Product.Code);
            HiddenColumns.Add(x => x.Product.Name);
            HiddenColumns.Add(x => x.Product.Image.ID);
            
            HiddenColumns.Add(x => x.Dimensions.Unit.ID);
            HiddenColumns.Add(x => x.Dimensions.Unit.Formula);
            HiddenColumns.Add(x => x.Dimensions.Unit.Format);
            
            HiddenColumns.Add(x => x.Dimensions.Height);
            HiddenColumns.Add(x => x.Dimensions.Width);
            HiddenColumns.Add(x => x.Dimensions.Length);
            HiddenColumns.Add(x => x.Dimensions.Weight);
            HiddenColumns.Add(x => x.Dimensions.Quantity);
            HiddenColumns.Add(x => x.Dimensions.Value);
            HiddenColumns.Add(x => x.Dimensions.UnitSize);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Style.Code);
            HiddenColumns.Add(x => x.Style.Description);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Job.JobNumber);
            HiddenColumns.Add(x => x.Job.Name);
            HiddenColumns.Add(x => x.Location.ID);
            HiddenColumns.Add(x => x.Location.Code);
            HiddenColumns.Add(x => x.Location.Description);
            HiddenColumns.Add(x => x.Units);
            HiddenColumns.Add(x => x.Available);
            
            _holding = new DynamicTemplateColumn(PackTemplate) {Width = 0 };
            ActionColumns.Add(_holding);
        }

        /// <summary>
        /// Builds a return movement from the first selected holding, or a blank movement when
        /// nothing is selected, as a Return by the current employee with a received quantity of 1.
        /// It opens an editor wired to the three handlers below. Only when the user confirms is
        /// today's batch attached and the movement saved, followed by a refresh. Fetching the batch
        /// after the edit means cancelling creates no batch.
        /// </summary>
        public void ReplaceStock()
        {
            var item = SelectedRows.FirstOrDefault();
            var returnStock = (item == null ? new StockMovement() : item.ToObject<StockHolding>().CreateMovement());

            returnStock.Type = StockMovementType.Return;
            returnStock.Date = DateTime.Now;
            returnStock.Employee.ID = App.EmployeeID;
            returnStock.Notes = "Returned from Manufacturing";
            returnStock.Received = 1;

            var movementGrid = new DynamicDataGrid<StockMovement>();
            movementGrid.OnCustomiseEditor += StockMovementCustomiseEditor;
            movementGrid.OnValidate += StockMovementValidate;
            movementGrid.OnEditorValueChanged += StockMovementValueChanged;

            if (movementGrid.EditItems(new[] {returnStock}))
            {
                returnStock.Batch.ID = CheckStockMovementBatch();

                new Client<StockMovement>().Save(returnStock, "Issued Stock to Factory Floor");
                Refresh(false, true);
            }
        }

        /// <summary>
        /// When the location's job changes, Job.ID follows it. A non-empty job is copied to the
        /// items' Job.ID and the job editor is locked. An empty job sets each item's Job.ID back to
        /// its recorded original value, or its current value when none is recorded, and re-enables
        /// the editor. The returned dictionary holds the editor values that were changed.
        /// </summary>
        private Dictionary<string, object?> StockMovementValueChanged(IDynamicEditorForm form, string name, object? value)
        {
            Dictionary<string, object?> retVal = new();
            if (name.Equals(nameof(StockMovement.Location) + "." + nameof(StockMovement.Location.Job) + "." + nameof(StockMovement.Location.Job.ID)))
            {
                var jobEditor = form.FindEditor(nameof(StockMovement.Job) + "." + nameof(StockMovement.Job.ID));
                if (!value!.Equals(Guid.Empty))
                {
                   retVal = DynamicGridUtils.UpdateEditorValue(form.Items, nameof(StockMovement.Job) + "." + nameof(StockMovement.Job.ID), value);
                }
                else
                {
                    foreach (var stockMovement in form.Items.Cast<StockMovement>())
                    {
                        retVal = DynamicGridUtils.UpdateEditorValue(new[] { stockMovement }, nameof(StockMovement.Job)  + "." + nameof(StockMovement.Job.ID), stockMovement.Job.HasOriginalValue(nameof(JobLink.ID)) ? stockMovement.Job.GetOriginalValue(x => x.ID) : stockMovement.Job.ID );
                    }
                }

                jobEditor!.IsEnabled = value.Equals(Guid.Empty);
            }

            return retVal;
        }

        /// <summary>
        /// Each check adds at most one message, however many items fail it. Quantity counts as zero
        /// only when Received and Issued are both zero; for example, Received 1 with Issued 0
        /// passes.
        /// </summary>
        private void StockMovementValidate(object sender, StockMovement[] items, List<string> errors)
        {
            if (items.Any(x => x.Product.ID == Guid.Empty))
                errors.Add("Product may not be blank");
            if (items.Any(x => x.Location.ID == Guid.Empty))
                errors.Add("Location may not be blank");
            if (items.Any(x => x is not null && (x.Received == 0 && x.Issued == 0)))
                errors.Add("Quantity may not be zero");
        }

        /// <summary>
        /// Cost, Date, Issued, Employee and Notes are read-only, so the values set in ReplaceStock
        /// are kept. The remaining fields are ordered Location 1, Product 2, Style 3, Job 4,
        /// Dimensions 5 and Received 6, with Received captioned Quantity. Every other column is
        /// left unchanged.
        /// </summary>
        private void StockMovementCustomiseEditor(IDynamicEditorForm sender, StockMovement[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, double>(x => x.Cost)))
            {
                editor.Editable = Editable.ReadOnly;
                return;
            }

            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, DateTime>(x => x.Date)))
            {
                editor.Editable = Editable.ReadOnly;
                return;
            }

            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, double>(x => x.Issued)))
            {
                editor.Editable = Editable.ReadOnly;
                return;
            }

            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.Employee.ID)))
            {
                editor.Editable = Editable.ReadOnly;
                return;
            }

            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, string?>(x => x.Notes)))
            {
                editor.Editable = Editable.ReadOnly;
                return;
            }
            
            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.Location.ID)))
            {
                editor.EditorSequence = 1;
                return;
            }
            
            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.Product.ID)))
            {
                editor.EditorSequence = 2;
                return;
            }

            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.Style.ID)))
            {
                editor.EditorSequence = 3;
                return;
            }

            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.Job.ID)))
            {
                editor.EditorSequence = 4;
                return;
            }

            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, StockDimensions>(x => x.Dimensions)))
            {
                editor.EditorSequence = 5;
                return;
            }
            
            if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<StockMovement, double>(x => x.Received)))
            {
                editor.EditorSequence = 6;
                editor.Caption = "Quantity";
            }
        }

        /// <summary>
        /// Keeps one consumption batch per calendar day in the local settings. If the stored date
        /// is not today, it creates and saves a new batch, records its ID and today's date, and
        /// saves the settings; otherwise it reuses the stored ID. For example, the first call on
        /// one day creates a batch, later calls that day reuse it, and the first call the next day
        /// creates another.
        /// </summary>
        private static Guid CheckStockMovementBatch()
        {
            var local = new LocalConfiguration<FactoryFloorLocalSettings>().Load();

            if (local.CurrentBatchDate != DateTime.Today)
            {
                var batch = new StockMovementBatch
                {
                    Type = StockMovementBatchType.Consumption,
                    TimeStamp = DateTime.Now,
                    Notes = "Manufacturing Consumption"
                };
                batch.Employee.ID = App.EmployeeID;
                new Client<StockMovementBatch>().Save(batch, "Created on Factory Floor Screen");
                local.CurrentBatchDate = DateTime.Today;
                // The batch ID is recorded only after the batch has been saved.
                local.CurrentBatchID = batch.ID;
                new LocalConfiguration<FactoryFloorLocalSettings>().Save(local);
            }

            return local.CurrentBatchID;
        }

        /// <summary>
        /// An editor model whose fields appear in the order product, style, dimensions, quantity
        /// and job. Each link property returns its backing field through InitializeField.
        /// </summary>
        private class FactoryFloorReturn : BaseObject
        {
            private ProductLink? _product;
            private ProductStyleLink? _style;
            private StockDimensions? _dimensions;
            private JobLink? _job;
            
            [EditorSequence(1)]
            public ProductLink Product => InitializeField(ref _product);
            
            [EditorSequence(2)]
            public ProductStyleLink Style => InitializeField(ref _style);

            [EditorSequence(3)]
            [DimensionsEditor(typeof(StockDimensions))]
            public StockDimensions Dimensions => InitializeField(ref _dimensions);
            
            [EditorSequence(4)]
            public double Qty { get; set; }
            
            
            [EditorSequence(5)]
            public JobLink Job => InitializeField(ref _job);
        }
        
        /// <summary>
        /// The editor model used by UseStock. RequisitionItems carries the choices and has no
        /// editor sequence; the user picks RequisitionID from a combo box and enters Qty.
        /// </summary>
        private class FactoryFloorIssue : BaseObject
        {
            public JobRequisitionItem[] RequisitionItems { get; init; }

            [EditorSequence(1)] [ComboLookupEditor(typeof(RequisitionIDGenerator))]
            public Guid RequisitionID { get; set; }
            [EditorSequence(2)]
            public double Qty { get; set; }

            private class RequisitionIDGenerator : LookupGenerator<FactoryFloorIssue>
            {
                public RequisitionIDGenerator(FactoryFloorIssue[] items) : base(items)
                {
                }

                /// <summary>
                /// Offers the first item's RequisitionItems as choices, keyed by ID. Each label is
                /// "Number: Description", except an entry with an empty ID, which shows only the
                /// description or an empty string. For example, number 12 with description Frame
                /// shows as "12: Frame".
                /// </summary>
                protected override void DoGenerateLookups()
                {

                    if (Items?.FirstOrDefault()?.RequisitionItems is { } requisitionItems)
                    {
                        foreach (var requisitionItem in requisitionItems)
                        {
                            AddValue(requisitionItem.ID, (requisitionItem.ID == Guid.Empty ) ? (requisitionItem.Requisition.Description ?? "") : $"{requisitionItem.Requisition.Number}: {requisitionItem.Requisition.Description}");
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Issues stock from the pressed card's holding to the current packet's job. If the holding
        /// belongs to another job, a linked issue and receive is first made to move the stock onto
        /// that job.
        /// </summary>
        private void UseStock(object sender, RoutedEventArgs e)
        {
            if (CurrentPacket == null)
            {
                MessageBox.Show("Please select a Manufacturing Packet before proceeding");
                return;
            }
            
            // Uses the CoreRow on the pressed button's Tag; any other sender falls back to the
            // first selected row.
            var item = (sender as FrameworkElement)?.Tag as CoreRow ?? SelectedRows.FirstOrDefault();
            if (item == null)
            {
                MessageBox.Show("Please select a Stock Holding before proceeding");
                return;
            }
            
            var holding = item.ToObject<StockHolding>();

            var requisitions = holding.LoadRequisitionItems(true).ToArray();

            // The first requisition item is preselected. With none loaded, the ID is Guid.Empty,
            // which validation accepts only if an item with that ID exists.
            var ffi = new FactoryFloorIssue
            {
                RequisitionItems = requisitions,
                Qty = 1,
                RequisitionID = requisitions.FirstOrDefault()?.ID ?? Guid.Empty
            };

            var grid = new DynamicItemsListGrid<FactoryFloorIssue>();
            // Reads ffi directly rather than the handler's items. The quantity must lie between 0
            // and the chosen item's Qty, both inclusive; with an item Qty of 5, a quantity of 5
            // passes while 5.5 and -1 are rejected.
            grid.OnValidate += (_, _, errors) =>
            {
                var requisitionID = ffi.RequisitionID;
                var currentRequisitionItem =
                    ffi.RequisitionItems.FirstOrDefault(x => x.ID == requisitionID);
                
                if (currentRequisitionItem is null)
                {
                    errors.Add("Please select an allocation!");
                    return;
                }

                if (ffi.Qty < 0)
                {
                    errors.Add("Qty must not be less than 0");
                    return;
                }
                
                if (ffi.Qty > currentRequisitionItem.Qty)
                {
                    errors.Add($"Qty must not exceed {currentRequisitionItem.Qty}");
                }
            };

            // Cancelling returns before any batch is created or any movement is built.
            if (!grid.EditItems(new[] {ffi}))
            {
                return;
            }
            
            // One batch ID and one transaction ID are shared by all movements made for this press.
            var SMBID = CheckStockMovementBatch();
            var issueList = new List<StockMovement>();
            var transactionID = Guid.NewGuid();
           
            // When the holding's job differs from the packet's job, two system movements move the
            // stock across first: an issue from the holding and a receive into the packet's job,
            // linked by transactionID. For example, with a holding on job A, a packet on job B and
            // a quantity of 2, this saves an issue of 2 from A, a receive of 2 into B and a use of
            // 2 on B. When the jobs match, only the use is saved.
            if (CurrentPacket.Setout.Job.ID != holding.Job.ID)
            {
                var issue = holding.CreateMovement();
                issue.JobRequisitionItem.ID = ffi.RequisitionID;
                issue.Batch.ID = SMBID;
                issue.Issued = ffi.Qty;
                issue.System = true;
                issue.Date = DateTime.Now;
                issue.Employee.ID = App.EmployeeID;
                issueList.Add(issue);
                
                var receive = holding.CreateMovement();
                receive.JobRequisitionItem.ID = ffi.RequisitionID;
                receive.Batch.ID = SMBID;
                receive.Received = ffi.Qty;
                receive.Job.ID = CurrentPacket.Setout.Job.ID;
                receive.Job.Synchronise(CurrentPacket.Setout.Job);
                receive.Date = DateTime.Now;
                receive.System = true;
                receive.Employee.ID = App.EmployeeID;
                StockMovement.LinkTransfers(issue, receive, transactionID);
                issueList.Add(receive);
            }

            var usageMovement = holding.CreateMovement();
            usageMovement.JobRequisitionItem.ID = ffi.RequisitionID;
            usageMovement.Batch.ID = SMBID;
            usageMovement.Type = StockMovementType.Use;
            usageMovement.Issued = ffi.Qty;
            usageMovement.Job.ID = CurrentPacket.Setout.Job.ID;
            usageMovement.Job.Synchronise(CurrentPacket.Setout.Job);
            usageMovement.Transaction = transactionID;
            usageMovement.Date = DateTime.Now;
            usageMovement.Employee.ID = App.EmployeeID;
            usageMovement.Notes = "Issued to Manufacturing";
            issueList.Add(usageMovement);
            
            // The movements are saved together and asynchronously. The card below is updated
            // locally only once the save has succeeded.
            new Client<StockMovement>().Save(issueList, "Issued Stock to Factory Floor", (_, error) =>
            {
                // The body runs on the grid's dispatcher, so the message box and row updates run
                // on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    if (error != null)
                    {
                        MessageBox.Show($"Unable to issue stock: {error.Message}");
                        return;
                    }

                    // Available drops only when the use is tied to no requisition item, while
                    // Units always drops. For example, with Units 10, Available 6 and a quantity
                    // of 2 but no requisition, the row shows Units 8 and Available 4; with a
                    // requisition, it shows Units 8 and Available 6.
                    if (usageMovement.JobRequisitionItem.ID == Guid.Empty)
                    {
                        UpdateRow(item, x=>x.Available, holding.Available - ffi.Qty, false);
                    }
                    UpdateRow(item, x=>x.Units, holding.Units - ffi.Qty, true);
                });
            });
        }
        
        
    }

   
}
