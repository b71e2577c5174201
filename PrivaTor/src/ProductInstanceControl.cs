/*
 * A grid that lists, creates, checks and deletes the instances of one product, held in the Product
 * property, and edits that product's default instance. Reload narrows the query to Product.ID, or
 * to nothing when no product is set. New items take the product's ID and unit of measure.
 * Validation rejects rows that repeat another loaded row's product, style and dimensions. A tick
 * column marks and changes the default instance, and the Adjust Value button resets the average
 * value of matching stock holdings through one adjustment batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf.Editors;
using ObmeLor.WPF;

using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class ProductInstanceControl : DynamicDataGrid<ProductInstance>, IProductControl
    {
        private Button AdjustValueButton;

        /// <summary>
        /// Returned by IsDefaultImage for the default instance's row and for a null row.
        /// </summary>
        private readonly ImageSource tick = Lucide.check_circle;

        public ProductInstanceControl() : base()
        {
            ColumnsTag = "ProductInstance";
        }

        protected override void Init()
        {
            base.Init();
            // IsDefaultImage, SelectDefaultAction, DeleteItems and DoValidate read these values
            // from rows or items, though they are not shown as columns.
            HiddenColumns.Add(x => x.Product.DefaultInstance.ID);
            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Dimensions.Unit.ID);
            HiddenColumns.Add(x => x.Dimensions.Height);
            HiddenColumns.Add(x => x.Dimensions.Width);
            HiddenColumns.Add(x => x.Dimensions.Length);
            HiddenColumns.Add(x => x.Dimensions.Quantity);
            HiddenColumns.Add(x => x.Dimensions.Weight);

            // The image comes from IsDefaultImage, and a click runs SelectDefaultAction.
            ActionColumns.Add(new DynamicImageColumn(IsDefaultImage, SelectDefaultAction) { Position = DynamicActionColumnPosition.Right });

            AdjustValueButton = AddEditButton("Adjust Value", Lucide.lock_, AdjustValues);
            // Only the left margin changes, to 10. The top, right and bottom margins keep their
            // current values.
            AdjustValueButton.Margin = new System.Windows.Thickness(10, AdjustValueButton.Margin.Top, AdjustValueButton.Margin.Right, AdjustValueButton.Margin.Bottom);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
        }

        protected override bool CanCreateItems()
        {
            // A refusal from the base class wins before the product check runs.
            if (!base.CanCreateItems())
                return false;

            // A null Product or an empty ID fails this check, so CreateItem below can read
            // Product.ID.
            if ((Product?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please select a product first.", "Select Product");
                return false;
            }

            return true;
        }

        public override ProductInstance CreateItem()
        {
            var item = base.CreateItem();
            // CanCreateItems has already required a non-empty Product.ID before this runs.
            item.Product.ID = Product.ID;
            // When the product has no unit of measure, the unit stays as base.CreateItem left it.
            if (Product.UnitOfMeasure.ID != Guid.Empty)
            {
                // Asks for the product's UnitOfMeasure sub-columns, so Synchronise below copies
                // from a filled unit.
                Client.EnsureColumns(Product, Columns.None<Product>().AddSubColumns(x=>x.UnitOfMeasure, null));

                item.Dimensions.Unit.ID = Product.UnitOfMeasure.ID;
                item.Dimensions.Unit.Synchronise(Product.UnitOfMeasure);
            }

            return item;
        }

        protected override void DoValidate(ProductInstance[] items, List<string> errors)
        {
            base.DoValidate(items, errors);

            // The check runs against the rows held in the grid's Data, not against a fresh query.
            var items_ = Data.ToArray<ProductInstance>();

            foreach(var item in items)
            {
                // A row clashes when its ID differs but its product, style and dimensions are
                // equal. The equal ID keeps an edited item from matching its own stored row.
                if(items_.Any(x => 
                    x.ID != item.ID 
                    && x.Product.ID == item.Product.ID 
                    && x.Style.ID == item.Style.ID 
                    && x.Dimensions.Equals(item.Dimensions)))
                {
                    // Adds one error for each clashing item, naming its style code and unit size.
                    errors.Add($"There is already an item matching {item.Style.Code} ({item.Dimensions.UnitSize})");
                }
            }
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns();
            // Drops every column under Product., because every row belongs to the same Product.
            result.AddRange(base.GenerateColumns().Where(x => !x.ColumnName.StartsWith("Product.")));            
            return result;
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // Any Product. column still reached gets a NullEditor, so it cannot be edited here.
            if(column.ColumnName.StartsWith("Product."))
                return new NullEditor();

            return base.GetEditor(item, column);
        }

        private ImageSource IsDefaultImage(CoreRow row)
        {
            if(row == null)
                return tick;
            else if(row.Get<ProductInstance, Guid>(x => x.Product.DefaultInstance.ID) != row.Get<ProductInstance, Guid>(x => x.ID))
                return null;
            else
                return tick;
        }

        private bool SelectDefaultAction(CoreRow row)
        {
            // A null row, or one that is already the default, changes nothing and returns false.
            if (row == null || row.Get<ProductInstance, Guid>(x => x.Product.DefaultInstance.ID) == row.Get<ProductInstance, Guid>(x => x.ID))
                return false;

            using (var _ = new WaitCursor())
            {
                // Writes to the grid's Product property, not to the product object read from the
                // row, then saves it before DoChanged is raised.
                Product.DefaultInstance.ID = row.Get<ProductInstance, Guid>(x => x.ID);
                Client.Save(Product, "Updated Default Instance");

                DoChanged();

                return true;
            }
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            base.DeleteItems(rows);

            // The test uses the deleted rows' loaded values, so a deleted default instance is
            // still found after base.DeleteItems has run.
            if (rows.Any(x => x.Get<ProductInstance, Guid>(x => x.Product.DefaultInstance.ID) == x.Get<ProductInstance, Guid>(x => x.ID)))
            {
                // Clear the default instance, because we deleted it
                Product.DefaultInstance.ID = Guid.Empty;
                Client.Save(Product, "Cleared Default Instance");
            }
        }

        /// <summary>
        /// Assigned from outside. A null value or an empty ID makes Reload return no rows and makes
        /// CanCreateItems refuse, while CreateItem, SelectDefaultAction and DeleteItems read it
        /// directly.
        /// </summary>
        public Product Product { get; set; }

        protected override void Reload(Filters<ProductInstance> criteria, Columns<ProductInstance> columns, ref SortOrder<ProductInstance> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The None filter gives an empty result instead of every product's instances.
            if ((Product?.ID ?? Guid.Empty) == Guid.Empty)
                criteria.Add(new Filter<ProductInstance>().None());
            else
                criteria.Add(Filter<ProductInstance>.Where(x => x.Product.ID).IsEqualTo(Product.ID));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        private bool AdjustValues(Button arg1, CoreRow[] rows)
        {
            // Works only on exactly one selected row. A null array gives a null length, which also
            // fails the check.
            if (rows?.Length != 1)
                return false;


            double _newvalue = 0.0;
            // Asks for a value from 0 to double.MaxValue with 4 decimal places. When the prompt is
            // not accepted, nothing changes and the method returns false.
            if (DoubleEdit.Execute("New Average Value", 0.0, double.MaxValue, 4, ref _newvalue))
            {
                Progress.ShowModal("Updating Average Cost", progress =>
                {
                    var instance = rows[0].ToObject<ProductInstance>();

                    progress.Report("Loading Holdings");
                    // Loads the required columns plus the fields used in the filter and in
                    // AdjustValue.
                    var cols = Columns.Required<StockHolding>()
                        .Add(s => s.Product.ID)
                        .Add(s => s.Style.ID)
                        .AddDimensionsColumns(s => s.Dimensions)
                        .Add(s => s.Location.ID)
                        .Add(s => s.AverageValue);

                    // Finds the holdings in any location that have the instance's product, style
                    // and dimensions and no job (Job.ID empty).
                    var holdings = Client.Query<StockHolding>(
                        Filter<StockHolding>.Where(s => s.Product.ID).IsEqualTo(instance.Product.ID)
                            .And(s => s.Style.ID).IsEqualTo(instance.Style.ID)
                            .And(s => s.Dimensions).DimensionEquals(instance.Dimensions)
                            .And(s => s.Job.ID).IsEqualTo(Guid.Empty),
                        cols
                    ).Rows.ToObjects<StockHolding>().ToArray();
                    
                    // When no holding matches, no batch or movement is saved.
                    if(holdings.Any())
                    {
                        progress.Report("Creating Batch");
                        var batch = new StockMovementBatch
                        {
                            Type = StockMovementBatchType.Adjustment,
                            Notes = "Stock Value Adjustment"
                        };
                        batch.Employee.ID = App.EmployeeID;
                        // The batch is saved before any movement is built from it.
                        Client.Save(batch, "Stock value adjusted from Product Master List");

                        progress.Report("Creating Movements");
                        var movements = new List<StockMovement>();
                        foreach(var holding in holdings)
                        {
                            // AdjustValue can add several movements for each holding, all gathered
                            // for one save.
                            movements.AddRange(holding.AdjustValue(_newvalue, batch));
                        }
                        progress.Report("Saving Movements");
                        Client.Save<StockMovement>(movements, "Stock value adjusted from Product Master List");
                    }
                });

                // This message appears once the modal progress ends, even when no holding matched.
                System.Windows.MessageBox.Show("All Done");

                return true;
            }
            return false;
        }
    }
}
