/*
 * Shows and edits the lines of a supplier bill, adding action columns that compare each line's
 * inc-tax amount with its linked purchase order item, show what the line is linked to, and open an
 * editor. Adding rows opens a menu that creates a blank line or imports purchase order items,
 * consignments or non-stock products; each import runs a selection dialog, queries the chosen
 * records, turns them into bill lines through CreateItems, and the order and consignment imports
 * also copy attached documents onto the bill's document page. A toolbar button flips
 * OnlyShowProblems, which FilterRecord reads to hide lines that cost no more than their order
 * item. Dropping a Product on the grid creates and saves a line when the user may edit both bills
 * and bill lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;
using Syncfusion.Data;
using Alignment = ObmeLor.Core.Alignment;

namespace PrivaTor;

/// <summary>
/// The parent is a Bill and the rows are BillLine records; Item is the parent bill, whose supplier
/// ID and currency drive the dialog filters and editors, and whose ID is stamped on copied
/// documents.
/// </summary>
public class SupplierBillLineGrid : DynamicOneToManyGrid<Bill, BillLine>
{
    /// <summary>
    /// Shared images: the pencil for the edit column and the up and down chevrons returned by
    /// Comparison_Image.
    /// </summary>
    private static readonly ImageSource pencil = Lucide.pencil;
    private static readonly ImageSource up = Lucide.chevron_up;
    private static readonly ImageSource down = Lucide.chevron_down;
    
    /// <summary>
    /// Set only by ShowProblems_Click and read by FilterRecord; false means every row passes this
    /// extra check.
    /// </summary>
    private bool OnlyShowProblems = false;

    /// <summary>
    /// Assigned in Init so ShowProblems_Click can relabel it later.
    /// </summary>
    private Button ShowProblemsButton;
    
    /// <summary>
    /// MemberNotNull lets the compiler treat both non-nullable fields as set once Init returns.
    /// </summary>
    [MemberNotNull(nameof(_editColumn), nameof(ShowProblemsButton))]
    protected override void Init()
    {
        base.Init();

        // Tax fields that the direct-edit columns and the consignment and order imports fill in,
        // registered as hidden columns.
        HiddenColumns.Add(x => x.TaxCode.ID);
        HiddenColumns.Add(x => x.TaxCode.Code);
        HiddenColumns.Add(x => x.TaxCode.Description);
        HiddenColumns.Add(x => x.TaxCode.Rate);
        HiddenColumns.Add(x => x.TaxRate);
        HiddenColumns.Add(x => x.ExTax);
        HiddenColumns.Add(x => x.Tax);
        HiddenColumns.Add(x => x.IncTax);
        HiddenColumns.Add(x => x.Description);

        // Product fields read by DisplayLinkText and the tooltip to decide and describe a product
        // link.
        HiddenColumns.Add(x => x.Product.ID);
        HiddenColumns.Add(x => x.Product.Code);
        HiddenColumns.Add(x => x.Product.Name);
        HiddenColumns.Add(x => x.Product.TaxCode.ID);
        HiddenColumns.Add(x => x.Product.PurchaseGL.ID);
        HiddenColumns.Add(x => x.Product.SellGL.ID);
        HiddenColumns.Add(x => x.Product.CostCentre.ID);
        
        // Consignment ID and number are read by the link column and its tooltip.
        HiddenColumns.Add(x => x.Consignment.ID);
        HiddenColumns.Add(x => x.Consignment.Number);
        HiddenColumns.Add(x => x.Consignment.IncTax);
        
        // Order item fields: PurchaseOrder.ID decides whether a line counts as order-linked,
        // IncTax is the figure Comparison_Image and FilterRecord compare against, and PONumber,
        // Qty and Description build the tooltip.
        HiddenColumns.Add(x => x.OrderItem.ID);
        HiddenColumns.Add(x => x.OrderItem.PurchaseOrder.ID);
        HiddenColumns.Add(x => x.OrderItem.PurchaseOrder.PONumber);
        HiddenColumns.Add(x => x.OrderItem.Product.Code);
        HiddenColumns.Add(x => x.OrderItem.Description);
        HiddenColumns.Add(x => x.OrderItem.Qty);
        HiddenColumns.Add(x => x.OrderItem.ExTax);
        HiddenColumns.Add(x => x.OrderItem.TaxCode.ID);
        HiddenColumns.Add(x => x.OrderItem.Tax);
        HiddenColumns.Add(x => x.OrderItem.IncTax);

        // Leftmost image column showing an up or down chevron when the line's total differs from
        // its order item's total.
        ActionColumns.Add(new DynamicImageColumn(Comparison_Image)
        {
            Position = DynamicActionColumnPosition.Left
        });
        
        // Narrow link column headed "?" showing one letter per row; the tooltip gives the full
        // details.
        ActionColumns.Add(new DynamicTextColumn(DisplayLinkText, DisplayLinkClick)
        {
            Position = DynamicActionColumnPosition.Left,
            Width = 30,
            HeaderText = "?",
            ToolTip = DisplayLinkToolTip,
            Alignment = Alignment.Center
        });
        
        // The edit column sits at the start when rows are edited in place, otherwise on the
        // right. OptionsChanged repeats this rule and both must stay in step.
        _editColumn = new DynamicImageColumn(pencil, BillLineEdit_Click)
        {
            Position = Options.EditRows ? DynamicActionColumnPosition.Start : DynamicActionColumnPosition.Right
        };
        
        // Kept in a field so OptionsChanged can move it when EditRows changes.
        ActionColumns.Add(_editColumn);
        
        // The starting label matches OnlyShowProblems starting as false.
        ShowProblemsButton = AddButton("Only Show Problems", null, ShowProblems_Click, DynamicGridButtonPosition.Left);
    }

    /// <summary>
    /// Re-applies the edit column position rule from Init whenever the grid options change.
    /// </summary>
    protected override void OptionsChanged()
    {
        base.OptionsChanged();
        // The null check covers calls made before Init has created the column.
        if (_editColumn != null)
        {
            _editColumn.Position = Options.EditRows ? DynamicActionColumnPosition.Start : DynamicActionColumnPosition.Right;
        }
    }

    /// <summary>
    /// Flips the filter flag and relabels the button with the action the next click will take:
    /// while filtering it reads "Show All", otherwise "Only Show Problems".
    /// </summary>
    private bool ShowProblems_Click(Button button, CoreRow[] rows)
    {
        OnlyShowProblems = !OnlyShowProblems;
        if (OnlyShowProblems)
        {
            UpdateButton(ShowProblemsButton, null, "Show All", null);
        }
        else
        {
            UpdateButton(ShowProblemsButton, null, "Only Show Problems", null);
        }
        
        return true;
    }

    /// <summary>
    /// Rows with no purchase order get no image. Otherwise IncTax is compared with
    /// OrderItem.IncTax: a line of 110 against an order item of 100 gives a positive result and the
    /// up chevron, 90 against 100 gives the down chevron, and equal totals give no image.
    /// </summary>
    private ImageSource? Comparison_Image(CoreRow? row)
    {
        if (row == null) return null;
        if (row.Get<BillLine, Guid>(x => x.OrderItem.PurchaseOrder.ID) == Guid.Empty) return null;

        var difference = row.Get<BillLine, double>(x => x.IncTax).CompareTo(row.Get<BillLine, double>(x => x.OrderItem.IncTax));

        if (difference < 0)
        {
            return down;
        }
        else if (difference > 0)
        {
            return up;
        }
        else
        {
            return null;
        }
    }
    
    
    /// <summary>
    /// Picks one letter by priority: an order link wins over a consignment, which wins over a
    /// product, so a line with both an order item and a product shows "O". "--" means none of the
    /// three IDs is set, and a null row shows an empty string.
    /// </summary>
    private object? DisplayLinkText(CoreRow? row)
    {
        if (row == null) return "";
        var productId = row.Get<BillLine, Guid>(x => x.Product.ID);
        var orderId = row.Get<BillLine, Guid>(x => x.OrderItem.PurchaseOrder.ID);
        var conId = row.Get<BillLine, Guid>(x => x.Consignment.ID);

        // object.Equals on two Guids compares their values, so this is a plain empty-ID test.
        if (object.Equals(orderId, Guid.Empty))
        {
            if (object.Equals(conId, Guid.Empty))
            {
                if (object.Equals(productId, Guid.Empty))
                {
                    return "--";
                }
                else
                {
                    return "P";
                }
            }
            else
            {
                return "C";
            }
        }
        else
        {
            return "O";
        }
    }

    /// <summary>
    /// Returns false for every row, so clicking the link column starts nothing from this grid.
    /// </summary>
    private bool DisplayLinkClick(CoreRow? row)
    {
        return false;
    }
    
    /// <summary>
    /// Follows the same order, consignment, product priority as DisplayLinkText so the tooltip
    /// always describes the letter shown. A null row falls back to Guid.Empty at each level and
    /// ends with an empty string.
    /// </summary>
    private FrameworkElement? DisplayLinkToolTip(DynamicActionColumn column, CoreRow? row)
    {
        string displayString;
        if (object.Equals(Guid.Empty, row?.Get<BillLine, Guid>(x => x.OrderItem.PurchaseOrder.ID) ?? Guid.Empty))
        {
            if (object.Equals(Guid.Empty, row?.Get<BillLine, Guid>(x => x.Consignment.ID) ?? Guid.Empty))
            {
                if (object.Equals(Guid.Empty, row?.Get<BillLine, Guid>(x => x.Product.ID) ?? Guid.Empty))
                {
                    displayString = "";
                }
                else
                {
                    displayString = $"Product: {row?.Get<BillLine, string>(x => x.Product.Code)}: {row?.Get<BillLine, string>(x => x.Product.Name)}";
                }
            }
            else
            {
                displayString = $"Consignment: {row?.Get<BillLine, string>(x => x.Consignment.Number)}: {row?.Get<BillLine, string>(x => x.Consignment.Description)}";
            }
        }
        else
        {
            // Qty uses the F2 format: PONumber P1, Qty 3 and description Bolts give "Purchase
            // Order: P1: 3.00 x Bolts".
            displayString = $"Purchase Order: {row?.Get<BillLine, string>(x => x.OrderItem.PurchaseOrder.PONumber)}: {row?.Get<BillLine, double>(x => x.OrderItem.Qty):F2} x {row?.Get<BillLine, string>(x => x.OrderItem.Description)}";
        }

        var toolTip = displayString;
        // Empty or whitespace text means no tooltip element is created, so unlinked lines show
        // none.
        if (string.IsNullOrWhiteSpace(toolTip)) return null;
        return column.TextToolTip(toolTip);
    }

    /// <summary>
    /// Created in Init and repositioned by OptionsChanged.
    /// </summary>
    private DynamicActionColumn _editColumn;
    
    /// <summary>
    /// In direct edit mode the grid uses this fixed set of seven columns in this order instead of
    /// the columns base.GenerateColumns would produce.
    /// </summary>
    public override DynamicGridColumns GenerateColumns()
    {
        if (IsDirectEditMode())
        {
            var result = new DynamicGridColumns();
            
            result.Add<BillLine>(x => x.Description, 0, "Description");
            result.Add<BillLine>(x => x.OrderItem.ID, 100, "POItem");
            result.Add<BillLine>(x => x.PurchaseGL.ID, 100, "Purchase GL");
            result.Add<BillLine>(x => x.ExTax, 70, "Ex. Tax");
            result.Add<BillLine>(x => x.TaxCode.ID, 70, "Tax Code");
            result.Add<BillLine>(x => x.Tax, 70, "Tax");
            result.Add<BillLine>(x => x.IncTax, 70, "Inc. Tax");

            return result;
        }
        
        return base.GenerateColumns();
    }

    /// <summary>
    /// After the base setup, the foreign currency column's editor shows the parent bill supplier's
    /// currency symbol.
    /// </summary>
    protected override void ConfigureColumns(DynamicGridColumns columns)
    {
        base.ConfigureColumns(columns);

        if (columns.FirstOrDefault(x => x.ColumnName == "ForeignCurrencyCost")?.Editor is CurrencyEditor editor)
        {
            editor.CurrencySymbol = Item.Supplier.Currency.Symbol;
        }
    }
    
    /// <summary>
    /// Link editors lock once every item being edited already has that link: Product.ID becomes
    /// read-only, Consignment.ID and OrderItem.ID become disabled. If any selected item lacks the
    /// link, the editor stays editable.
    /// </summary>
    protected override void CustomiseEditor(IDynamicEditorForm form, BillLine[] items, DynamicGridColumn column, BaseEditor editor)
    {
        base.CustomiseEditor(form, items, column, editor);
        if (column.ColumnName.Equals("Product.ID"))
        {
            editor.Editable = items.All(x => x.Product.ID != Guid.Empty) ? Editable.ReadOnly : Editable.Editable;
        } 
        else if (column.ColumnName.Equals("Consignment.ID"))
        {
            editor.Editable = items.All(x => x.Consignment.ID != Guid.Empty) ? Editable.Disabled : Editable.Editable;
        }
        else if (column.ColumnName.Equals("OrderItem.ID"))
        {
            editor.Editable = items.All(x => x.OrderItem.ID != Guid.Empty) ? Editable.Disabled : Editable.Editable;
        }
        else if (editor is CurrencyEditor currencyEditor)
        {
            // Currency editors take their decimal places from the bill panel's global settings,
            // loaded on each call.
            var props = new GlobalConfiguration<SupplierBillPanelProperties>("").Load(true);
            currencyEditor.Digits = props.CurrencyDecimalPlaces;
            if (column.ColumnName.Equals("ForeignCurrencyCost"))
            {
                // The symbol comes from the first item's supplier, so a multi-item edit shows that
                // supplier's currency.
                currencyEditor.CurrencySymbol = items.FirstOrDefault()!.Bill.Supplier.Currency.Symbol;
            }
        }
    }

    /// <summary>
    /// Switches between the two cost inputs by supplier currency. When every item's supplier has a
    /// currency, ForeignCurrencyCost is enabled and ExTax disabled; when none has, the reverse; a
    /// mix of both disables both.
    /// </summary>
    protected override void DoReconfigureEditors(DynamicEditorGrid grid, BillLine[] items)
    {
        base.DoReconfigureEditors(grid, items);
        
        if (grid.FindEditor("ForeignCurrencyCost") is CurrencyEditorControl editor)
        {
            editor.SetEnabled(items.All(x => x.Bill.Supplier.Currency.ID != Guid.Empty));
            editor.CurrencySymbol = items.First().Bill.Supplier.Currency.Symbol;
        }
        
        var extax = grid.FindEditor("ExTax");
        extax?.SetEnabled(items.All(x => x.Bill.Supplier.Currency.ID == Guid.Empty));
    }

    /// <summary>
    /// These options are set after the base call so they take precedence over whatever the base
    /// set.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        
        options.AddRows = true;
        options.DeleteRows = true;
        options.SelectColumns = true;
        
        options.DirectEdit = true;
        options.DragTarget = true;
        options.FilterRows = true;
        options.HideDatabaseFilters = true;
    }

    /// <summary>
    /// Loads the full line for the clicked row and opens the editor on it; only a confirmed edit is
    /// saved and signalled through DoChanged, while a cancel leaves the data unchanged and returns
    /// false.
    /// </summary>
    private bool BillLineEdit_Click(CoreRow? row)
    {
        if (row == null) return false;
        var billLine = LoadItem(row);
        if (EditItems(new[] { billLine }))
        {
            SaveItem(billLine);
            DoChanged();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces the default add action with a context menu of four sources, each handler starting
    /// its own creation or import path.
    /// </summary>
    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        var menu = new ContextMenu();

        var blankItem = new MenuItem { Header = "Blank Row" };
        blankItem.Click +=  (o, e) =>
        {
            CreateBlankRow();
        };
        
        menu.Items.Add(blankItem);
        
        menu.Items.Add(new Separator());

        var orderItems = new MenuItem { Header = "Purchase Order Items" };
        orderItems.Click += (o, e) =>
        {
            ImportPOLines();
        };
        
        menu.Items.Add(orderItems);
        
        var consignments = new MenuItem { Header = "Consignments" };
        consignments.Click += (o, e) =>
        {
            ImportConsignments();
        };

        menu.Items.Add(consignments);
        
        var products = new MenuItem { Header = "Products (Non-stock)" };
        products.Click += (o, e) =>
        {
            ImportProducts();
        };
        
        menu.Items.Add(products);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Goes through CreateItems like the imports, with a factory that returns one new line.
    /// </summary>
    private void CreateBlankRow()
    {
        CreateItems(() => new List<BillLine>()
        {
            CreateItem()
        });
    }

    /// <summary>
    /// The dialog lists product instances whose product is non-stock and loads only their IDs, so a
    /// second query fetches the chosen instances with their product, tax code, GL, cost centre and
    /// nett cost. Cancelling the dialog changes nothing.
    /// </summary>
    private void ImportProducts()
    {

        IEnumerable<ProductInstance> items;
        
        var selectDialog = new MultiSelectDialog<ProductInstance>(Filter<ProductInstance>.Where(x => x.Product.NonStock).IsEqualTo(true), Columns.None<ProductInstance>().Add(x => x.ID), true);
        if (selectDialog.ShowDialog())
        {

            var query = new MultiQuery();
            query.Add(
                FilterBuilder.InList<ProductInstance, Guid>(Filter<ProductInstance>.Where(x => x.ID), selectDialog.IDs()),
                Columns.None<ProductInstance>()
                    .Add(x => x.ID)
                    .Add(x => x.Product.ID)
                    .Add(x => x.Product.Name)
                    .Add(x => x.Product.TaxCode.ID)
                    .Add(x => x.Product.TaxCode.Code)
                    .Add(x => x.Product.TaxCode.Description)
                    .Add(x => x.Product.TaxCode.Rate)
                    .Add(x => x.NettCost)
                    .Add(x => x.Product.PurchaseGL.ID)
                    .Add(x => x.Product.PurchaseGL.Code)
                    .Add(x => x.Product.PurchaseGL.Description)
                    .Add(x => x.Product.CostCentre.ID)
                    .Add(x => x.Product.CostCentre.Code)
                    .Add(x => x.Product.CostCentre.Description)
                );
            
            query.Query();
            
            // The query result is turned into objects before CreateItems, which receives a factory
            // that reads from them.
            items = query.Get<ProductInstance>().ToObjects<ProductInstance>();

            CreateItems(() =>
            {
                var result = new List<BillLine>();
                foreach (var instance in items)
                {
                    var billLine = CreateItem();
                    // Each instance becomes one line carrying its product, purchase GL, cost
                    // centre and tax code, with ExTax taken from the instance's nett cost.
                    billLine.Product.CopyFrom(instance.Product);
                    billLine.PurchaseGL.CopyFrom(instance.Product.PurchaseGL);
                    billLine.CostCentre.CopyFrom(instance.Product.CostCentre);
                    billLine.TaxCode.CopyFrom(instance.Product.TaxCode);
                    billLine.ExTax = instance.NettCost;
                    result.Add(billLine);
                }
                return result;
            });

            // DoChanged marks the bill as modified, and the refresh then redraws the grid with the
            // new lines.
            DoChanged();
            
            Refresh(false, false);
        }
    }

    /// <summary>
    /// Consignments offered are those of this bill's supplier that have no bill line yet and are
    /// not already on a line in this grid, so none can be imported twice.
    /// </summary>
    private void ImportConsignments()
    {
        CoreTable items;

        // Select the set of consignments matching this supplier.
        var considsSelected = ExtractValues<Guid>(x => x.Consignment.ID).ToArray();
        var selectDialog = new MultiSelectDialog<Consignment>(
            Filter<Consignment>.Where(x => x.Supplier.ID).IsEqualTo(Item.Supplier.ID).And(x => x.BillLine.ID).IsEqualTo(Guid.Empty).And(x => x.ID).NotInList(considsSelected),
            Columns.None<Consignment>().Add(x => x.ID), true);
        
        if (selectDialog.ShowDialog())
        {
            // Document lookup keys come from the dialog data with empty IDs dropped and duplicates
            // removed.
            var consigIDs = selectDialog.Data().ExtractValues<Consignment, Guid>(x => x.ID, true).Where(x => x != Guid.Empty).Distinct().ToArray();
            // One QueryMultiple call fetches both the chosen consignments and their attached
            // documents.
            var qResult = Client.QueryMultiple(new IKeyedQueryDef[]
                {
                    new KeyedQueryDef<Consignment>(
                        Filter<Consignment>.Where(x => x.ID).InList(selectDialog.IDs()),
                        Columns.None<Consignment>()
                            .Add(x => x.ID)
                            .Add(x => x.Number)
                            .Add(x => x.Description)
                            .Add(x => x.TaxCode.ID)
                            .Add(x => x.TaxCode.Code)
                            .Add(x => x.TaxCode.Description)
                            .Add(x => x.TaxCode.Rate)
                            .Add(x => x.TaxRate)
                            .Add(x => x.ForeignCurrencyCost)
                            .Add(x => x.ExTax)
                            .Add(x => x.Tax)
                            .Add(x => x.IncTax)
                            .Add(x => x.Created)
                    ),
                    new KeyedQueryDef<ConsignmentDocument>(
                        Filter<ConsignmentDocument>.Where(x => x.Entity.ID).InList(consigIDs),
                        Columns.None<ConsignmentDocument>()
                            .Add(x => x.Document.ID)
                            .Add(x => x.Document.FileName)
                            .Add(x => x.Thumbnail))
                }
            );
            items = qResult.Get<Consignment>();

            CreateItems(() =>
            {
                var result = new List<BillLine>();
                foreach (var row in items.Rows)
                {
                    var billLine = CreateItem();
                    billLine.Consignment.ID = row.Get<Consignment, Guid>(x => x.ID);
                    billLine.Consignment.Number = row.Get<Consignment, String>(x => x.Number);
                    billLine.Consignment.Description = row.Get<Consignment, String>(x => x.Description);
                    billLine.ForeignCurrencyCost = row.Get<Consignment, double>(x => x.ForeignCurrencyCost);
                    billLine.ExTax = row.Get<Consignment, double>(x => x.ExTax);
                    billLine.TaxCode.ID = row.Get<Consignment, Guid>(x => x.TaxCode.ID);
                    billLine.TaxCode.Code = row.Get<Consignment, String>(x => x.TaxCode.Code);
                    billLine.TaxCode.Description = row.Get<Consignment, String>(x => x.TaxCode.Description);
                    billLine.TaxCode.Rate = row.Get<Consignment, double>(x => x.TaxCode.Rate);
                    billLine.TaxRate = row.Get<Consignment, double>(x => x.TaxRate);
                    billLine.Tax = row.Get<Consignment, double>(x => x.Tax);
                    billLine.IncTax = row.Get<Consignment, double>(x => x.IncTax);
                    // The description joins number and description, so consignment C100 "Freight"
                    // gives "C100 : Freight".
                    billLine.Description = $"{row.Get<Consignment, String>(x => x.Number)} : {row.Get<Consignment, String>(x => x.Description)}";
                    result.Add(billLine);
                }

                return result;
            });

            // Documents go to the bill's document page, which is loaded first if not ready so its
            // existing documents are known before comparing.
            if (EditorGrid.Pages.FirstOrDefault(x => x is BillDocumentGrid) is BillDocumentGrid grid)
            {
                if (!grid.Ready) grid.Load(Item, null);
                if (grid != null)
                {
                    // The set of document IDs already on the bill stops duplicates; each added ID
                    // joins the set, so a document attached to several consignments is copied
                    // once.
                    var existingDocs = grid.Data
                        .ExtractValues<BillDocument, Guid>(x => x.Document.ID, true)
                        .ToHashSet();
                    foreach (var conDoc in qResult.GetObjects<ConsignmentDocument>())
                    {
                        if (!existingDocs.Contains(conDoc.Document.ID))
                        {
                            var document = new BillDocument();
                            document.Entity.ID = Item.ID;
                            document.Document.ID = conDoc.Document.ID;
                            document.Document.FileName = conDoc.Document.FileName;
                            document.Thumbnail = conDoc.Thumbnail;
                            grid.SaveItem(document);
                            existingDocs.Add(conDoc.Document.ID);
                        }
                    }
                    // Redraws the document page after its new documents are saved.
                    grid.Refresh(false, true);
                }
            }

            DoChanged();
            
            Refresh(false, false);
        }
    }

    /// <summary>
    /// Offers order items for this supplier that have no bill line and are not already on this
    /// grid. The dialog also loads each item's consignment and purchase order IDs so the document
    /// queries below can be keyed without an extra lookup.
    /// </summary>
    private void ImportPOLines()
    {
        CoreTable items;
        
        // Select the set of purchase order items matching this supplier.
        var idsSelected = ExtractValues<Guid>(x => x.OrderItem.ID).ToArray();
        
        var selectDialog = new MultiSelectDialog<PurchaseOrderItem>(
            Filter<PurchaseOrderItem>.Where(x => x.PurchaseOrder.Supplier.ID).IsEqualTo(Item.Supplier.ID).And(x => x.BillLine.ID).IsEqualTo(Guid.Empty).And(x => x.ID).NotInList(idsSelected), 
            Columns.None<PurchaseOrderItem>().Add(x => x.ID, x => x.Consignment.ID, x => x.PurchaseOrder.ID), 
            true
            )
        { ShowTickBox = true };
        
        if (selectDialog.ShowDialog())
        {
            var table = selectDialog.Data();
            // Several selected items can share one order, so duplicates are removed; empty
            // consignment IDs are dropped because many items have no consignment.
            var orderIDs = table.ExtractValues<PurchaseOrderItem, Guid>(x => x.PurchaseOrder.ID, true).Distinct().ToArray();
            var consigIDs = table.ExtractValues<PurchaseOrderItem, Guid>(x => x.Consignment.ID, true).Where(x => x != Guid.Empty).Distinct().ToArray();
            
            var results = Client.QueryMultiple(
                new KeyedQueryDef<PurchaseOrderItem>(
                    Filter<PurchaseOrderItem>.Where(x => x.ID).InList(selectDialog.IDs()),
                    Columns.None<PurchaseOrderItem>()
                        .Add(x => x.ID)
                        .Add(x => x.Description)
                        .Add(x => x.TaxCode.ID)
                        .Add(x => x.TaxCode.Code)
                        .Add(x => x.TaxCode.Description)
                        .Add(x => x.TaxCode.Rate)
                        .Add(x => x.Qty)
                        .Add(x => x.ForeignCurrencyCost)
                        .Add(x => x.TaxRate)
                        .Add(x => x.ExTax)
                        .Add(x => x.Tax)
                        .Add(x => x.IncTax)
                        .Add(x => x.Created)
                        .Add(x => x.PurchaseOrder.ID)
                        .Add(x => x.PurchaseOrder.PONumber)
                        .Add(x => x.Consignment.ID)
                        .Add(x => x.Product.ID)
                        .Add(x => x.Product.Code)
                        .Add(x => x.Product.Name)
                        .Add(x => x.PurchaseGL.ID)
                        .Add(x => x.CostCentre.ID)
                ), 
                new KeyedQueryDef<PurchaseOrderDocument>(
                    Filter<PurchaseOrderDocument>.Where(x => x.Entity.ID).InList(orderIDs),
                    Columns.None<PurchaseOrderDocument>()
                        .Add(x => x.Document.ID)
                        .Add(x => x.Document.FileName)
                        .Add(x => x.Thumbnail)
                ),
                new KeyedQueryDef<ConsignmentDocument>(
                    Filter<ConsignmentDocument>.Where(x => x.Entity.ID).InList(consigIDs),
                    Columns.None<ConsignmentDocument>()
                        .Add(x => x.Document.ID)
                        .Add(x => x.Document.FileName)
                        .Add(x => x.Thumbnail)
                )
            );
            items = results.Get<PurchaseOrderItem>();
            
            CreateItems(() =>
            {
                var result = new List<BillLine>();
                foreach (var item in items.ToObjects<PurchaseOrderItem>())
                {
                    var billLine = CreateItem();
                    // The line copies the order item link and its costs, tax, GL and cost centre,
                    // so a new line starts matching its order item and Comparison_Image shows no
                    // arrow.
                    billLine.OrderItem.CopyFrom(item);
                    billLine.ForeignCurrencyCost = item.ForeignCurrencyCost;
                    billLine.ExTax = item.ExTax;
                    billLine.TaxCode.CopyFrom(item.TaxCode);
                    billLine.TaxRate = item.TaxRate;
                    billLine.Tax = item.Tax;
                    billLine.IncTax = item.IncTax;
                    billLine.PurchaseGL.ID = item.PurchaseGL.ID;
                    billLine.CostCentre.ID = item.CostCentre.ID;
                    
                    var desc = item.Description;
                    // An empty or whitespace item description falls back to the product name.
                    if (CoreUtils.IsNullOrWhiteSpace(desc))
                    {
                        desc = item.Product.Name;
                    }
                    billLine.Description = desc;
                    result.Add(billLine);
                }

                return result;
            });

            if (EditorGrid.Pages.FirstOrDefault(x => x is BillDocumentGrid) is BillDocumentGrid grid)
            {
                if (!grid.Ready) grid.Load(Item, null);
                if (grid != null)
                {
                    var existingDocs = grid.Data
                        .ExtractValues<BillDocument, Guid>(x => x.Document.ID, true)
                        .ToHashSet();
                    // Order and consignment documents are merged into one sequence of
                    // IEntityDocument and checked against the same set, so one document attached
                    // to both is added once.
                    foreach (var conDoc in results.GetObjects<PurchaseOrderDocument>().Concat<IEntityDocument>(results.GetObjects<ConsignmentDocument>()))
                    {
                        if (!existingDocs.Contains(conDoc.Document.ID))
                        {
                            var document = new BillDocument();
                            document.Entity.ID = Item.ID;
                            document.Document.ID = conDoc.Document.ID;
                            document.Document.FileName = conDoc.Document.FileName;
                            document.Thumbnail = conDoc.Thumbnail;
                            grid.SaveItem(document);
                            existingDocs.Add(conDoc.Document.ID);
                        }
                    }
                    grid.Refresh(false, true);
                }
            }
            DoChanged();
            
            Refresh(false, false);
        }
    }

    /// <summary>
    /// The base filter runs first. With OnlyShowProblems on, a line linked to a purchase order is
    /// hidden unless its IncTax exceeds the order item's: 120 against 100 stays visible, while 100
    /// against 100 or 90 against 100 is hidden. Lines with no order link always pass.
    /// </summary>
    protected override bool FilterRecord(CoreRow row)
    {
        if (!base.FilterRecord(row))
        {
            return false;
        }
        
        if (OnlyShowProblems)
        {
            if (row.Get<BillLine, Guid>(x => x.OrderItem.PurchaseOrder.ID) != Guid.Empty)
            {
                if (row.Get<BillLine, double>(x => x.IncTax) <= row.Get<BillLine, double>(x => x.OrderItem.IncTax))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Only Product drag data is checked here; without edit rights on both bills and bill lines the
    /// drop effect is set to none.
    /// </summary>
    protected override void HandleDragOver(object? sender, DragEventArgs e)
    {
        base.HandleDragOver(sender, e);
        
        if (e.Data.GetDataPresent(typeof(Product)) && e.Data.GetData(typeof(Product)) is Product product)
        {
            if (!Security.CanEdit<Bill>() || !Security.CanEdit<BillLine>())
                e.Effects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// A dropped Product becomes a new line with the product ID and synchronised product details,
    /// named after the product. It is saved at once, then DoChanged and a refresh show it; the edit
    /// rights are checked again in case the drop arrives without the drag-over check.
    /// </summary>
    protected override void HandleDragDrop(object? sender, DragEventArgs e)
    {
        base.HandleDragDrop(sender, e);
        if (e.Data.GetDataPresent(typeof(Product)))
        {
            if (e.Data.GetData(typeof(Product)) is Product product)
            {
                if (Security.CanEdit<Bill>() && Security.CanEdit<BillLine>())
                {
                    var billLine = CreateItem();
                    billLine.Product.ID = product.ID;
                    billLine.Product.Synchronise(product);
                    billLine.Description = product.Name;
                    
                    SaveItem(billLine);
                    DoChanged();
                    Refresh(false, true);
                }
            }
        }
    }
}
