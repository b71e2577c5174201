/*
 * Shows the stock holdings of a single product in a grid and lets the user reset their average
 * value. Reload limits rows to the assigned Product and shows none while its ID is empty. Each
 * change of selection enables Adjust Value only when a product is set and every selected row
 * shares one product ID and dimension value. AdjustValues asks for the new value, saves one batch,
 * and then saves each row's adjustment movements under that batch. The editor also gets a Stock
 * Movements button that opens a dialog of the movements matching the holding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class ProductHoldingControl : DynamicDataGrid<StockHolding>, IProductControl
{
    /// <summary>
    /// Enabled or disabled by SelectItems; clicks run AdjustValues.
    /// </summary>
    private readonly Button AdjustValueButton;
    
    public ProductHoldingControl() : base()
    {
        ColumnsTag = "ProductHolding";

        // SelectItems reads Product.ID and Dimensions.Value from rows, and AdjustValues builds
        // StockHolding objects from rows, so rows need these fields.
        HiddenColumns.Add(x => x.Product.ID);
        HiddenColumns.Add(x => x.Job.ID);
        
        HiddenColumns.Add(x => x.Job.JobNumber);
        HiddenColumns.Add(x => x.Job.Name);
        
        HiddenColumns.Add(x => x.Location.ID);
        HiddenColumns.Add(x => x.Location.Code);
        HiddenColumns.Add(x => x.Location.Description);
        
        HiddenColumns.Add(x => x.Style.ID);
        HiddenColumns.Add(x => x.Style.Code);
        
        HiddenColumns.Add(x => x.Qty);
        HiddenColumns.Add(x => x.Units);
        HiddenColumns.Add(x => x.Available);
        HiddenColumns.Add(x => x.AverageValue);
        
        HiddenColumns.Add(x => x.Dimensions.Unit.ID);
        HiddenColumns.Add(x => x.Dimensions.Unit.Description);
        HiddenColumns.Add(x => x.Dimensions.Unit.HasHeight);
        HiddenColumns.Add(x => x.Dimensions.Unit.HasLength);
        HiddenColumns.Add(x => x.Dimensions.Unit.HasWidth);
        HiddenColumns.Add(x => x.Dimensions.Unit.HasHeight);
        HiddenColumns.Add(x => x.Dimensions.Unit.HasQuantity);
        HiddenColumns.Add(x => x.Dimensions.Unit.Format);
        HiddenColumns.Add(x => x.Dimensions.Unit.Formula);
        
        HiddenColumns.Add(x => x.Dimensions.Length);
        HiddenColumns.Add(x => x.Dimensions.Width);
        HiddenColumns.Add(x => x.Dimensions.Height);
        HiddenColumns.Add(x => x.Dimensions.Quantity);
        HiddenColumns.Add(x => x.Dimensions.Value);
        HiddenColumns.Add(x => x.Dimensions.UnitSize);
        
        AdjustValueButton = this.AddEditButton("Adjust Value", Lucide.lock_, AdjustValues, DynamicGridButtonPosition.Left );
        // Only the right margin changes, to 10; the other three sides keep their existing values.
        AdjustValueButton.Margin = new Thickness(AdjustValueButton.Margin.Left, AdjustValueButton.Margin.Top, 10, AdjustValueButton.Margin.Bottom);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.SelectColumns = true;
        options.FilterRows = true;
    }

    public Product Product { get; set; }

    protected override void Reload(Filters<StockHolding> criteria, Columns<StockHolding> columns, ref SortOrder<StockHolding> sort,
        CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Product must already be assigned here, since its ID is read without a null check; an
        // empty ID adds a filter matching nothing.
        if (Product.ID == Guid.Empty)
        {
            criteria.Add(new Filter<StockHolding>().None());
        }
        else
        {
            criteria.Add(Filter<StockHolding>.Where(x => x.Product.ID).IsEqualTo(Product.ID));
        }

        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected override void SelectItems( CoreRow[] rows )
    {
        base.SelectItems( rows );

        // For example, two rows of one product, both with dimension value 2.5, form one group and
        // enable the button, while values 2.5 and 3.0 form two groups and disable it; null rows
        // leave groups null, which also disables it.
        var groups = rows?.GroupBy(x => new Tuple<Guid, double>(x.Get<StockHolding, Guid>(c => c.Product.ID), x.Get<StockHolding, double>(c => c.Dimensions.Value)));
        
        AdjustValueButton.IsEnabled = (Product?.ID ?? Guid.Empty) != Guid.Empty && groups?.Count() == 1;
    }

    public override void LoadEditorButtons(StockHolding item, DynamicEditorButtons buttons)
    {
        base.LoadEditorButtons(item, buttons);
        
        // The Audit Trail button from the base list is removed before Stock Movements is added.
        buttons.RemoveAll(x => x.Name == "Audit Trail");
        
        buttons.Add( "Stock Movements", Lucide.arrow_right_left, item, ( sender, entity ) =>
        {
            var _stock = entity;
            // The filter is built once from the clicked holding, and the OnDefineFilter handler
            // returns it whatever type it is asked for.
            var _filter = StockHolding.GetFilter(_stock);
            var _grid = DynamicGridUtils.CreateDynamicGrid<StockMovement>(typeof(DynamicDataGrid<>));
            _grid.OnDefineFilter += type => _filter;
            var _win = DynamicGridUtils.CreateGridWindow("Stock Movements", _grid);
            _win.ShowDialog();
        });
    }

    private bool AdjustValues(Button arg1, CoreRow[] rows)
    {
        // An empty or null selection returns false without prompting.
        if (rows == null || !rows.Any()) return false;
        
        var _newvalue = 0.0;
        // The prompt allows 0 up to double.MaxValue with 4 decimals; cancelling returns false and
        // saves nothing.
        if(DoubleEdit.Execute( "New Average Value", 0, double.MaxValue, 4, ref _newvalue ))
        {
            Progress.ShowModal("Creating Batch", (progress) =>
            {
                var _batch = new StockMovementBatch()
                {
                    Type = StockMovementBatchType.MiscStockTake,
                    Notes = "Stock Value Adjustment",
                    Employee = { ID = App.EmployeeID }
                };
                // The batch is saved before any movement is created, because each row's movements
                // are built against it.
                Client.Save(_batch,"Stock value adjusted from Products List");
                // Movements are saved separately for each row, so each row makes its own save
                // call.
                foreach (var _row in rows)
                {
                    progress.Report( "Creating Movements" );
                    var _movements = new List<StockMovement>();
                    var _stockitem = _row.ToObject<StockHolding>();
                    _movements.AddRange(_stockitem.AdjustValue(_newvalue, _batch));
                    
                    progress.Report( "Saving Movements" );
                    Client.Save(_movements, "Stock value adjusted from Products List");
                }
            });
            // Runs after the modal progress window closes, then returns true.
            MessageBox.Show( "All Done" );
            return true;

        }
        return false;
    }
}
