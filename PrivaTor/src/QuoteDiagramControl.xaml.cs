/*
 * Hosts an editable quote diagram drawn over an optional background image, and derives costing and
 * takeoff records from it. Setting Diagram rebinds the stencils to QuoteDiagramSymbolCache and
 * loads the serialized layout; most later edits raise graph events whose handlers refresh the
 * scale display and re-save the whole layout as UTF-8 text through Client<QuoteDiagram>. A single
 * scaler node's first annotation sets the drawing scale, which GetDiagramScale turns into a ratio
 * used by the scale box and by takeoff dimensions. The button handlers build cost sheet lines from
 * symbol kits, and build or update takeoffs from area nodes.
 */
namespace PrivaTor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using Selnoto.Classes;

using Syncfusion.UI.Xaml.Diagram;
using Syncfusion.UI.Xaml.Diagram.Controls;
using Syncfusion.UI.Xaml.Diagram.Stencil;

public partial class QuoteDiagramControl : UserControl
{
    private QuoteDiagram _diagram;

    /// <summary>
    /// Set for the duration of ItemAddedEvent so that SaveDiagram returns at once; reset in a
    /// finally block, so a throwing handler cannot leave saving switched off.
    /// </summary>
    private bool _disablesave;
    /// <summary>
    /// Backing image for the page background; its size in device-independent pixels also fixes the
    /// page size in centimetres.
    /// </summary>
    private BitmapImage _image;

    public QuoteDiagramControl()
    {
        InitializeComponent();

        // To use this without manually setting the PageSettings, we need to default
        // the units to centimetres
        (diagram.PageSettings.Unit as LengthUnit)!.Unit = LengthUnits.Centimeter;
    }

    public QuoteDiagram Diagram
    {
        get => _diagram;
        // Replacing the diagram starts from fresh node, connector and selection collections, so
        // nothing from the previous diagram survives into LoadDiagram; the selector drops the
        // connector source and target handles.
        set
        {
            _diagram = value;

            areas.SymbolSource = QuoteDiagramSymbolCache.Areas;
            symbols.SymbolSource = QuoteDiagramSymbolCache.Symbols;
            connectors.SymbolSource = QuoteDiagramSymbolCache.Connectors;

            diagram.Nodes = new NodeCollection();
            diagram.Connectors = new ConnectorCollection();
            diagram.SelectedItems = new SelectorViewModel { SelectorConstraints = SelectorConstraints.Default & ~SelectorConstraints.ConnectorSource & ~SelectorConstraints.ConnectorTarget };
            
            LoadDiagram();
        }
    }

    /// <summary>
    /// Serialized data brings back the node but not its visual, so the template is copied from the
    /// cached area whose ID equals the node's Key; a node with no match keeps whatever it loaded
    /// with.
    /// </summary>
    private static void LoadAreaContent(QuoteDiagramAreaModel area, string id)
    {
        if (QuoteDiagramSymbolCache.Areas.FirstOrDefault(x => Equals(x.ID, area.Key)) is { } new_area)
        {
            area.Key = new_area.ID;
            area.ContentTemplate = new_area.ContentTemplate;
        }
    }

    private static void LoadSymbolContent(QuoteDiagramSymbolModel symbol, string id)
    {
        if (QuoteDiagramSymbolCache.Symbols.FirstOrDefault(x => Equals(x.ID, symbol.Key)) is { } new_symbol)
        {
            symbol.Key = new_symbol.ID;
            symbol.ContentTemplate = new_symbol.ContentTemplate;
        }
    }

    private void LoadScalerContent(QuoteDiagramScalerModel scaler)
    {
        scaler.ContentTemplate = QuoteDiagramSymbolCache.ScalerTemplate();
    }

    /// <summary>
    /// Matching here uses the id argument, which is the source connector's ID, not the connector's
    /// own Key; on a match the key, geometry style and corner radius are copied over.
    /// </summary>
    private static void LoadConnectorContent(QuoteDiagramConnectorModel connector, string id)
    {
        if (QuoteDiagramSymbolCache.Connectors.FirstOrDefault(x => Equals(id, x.ID)) is { } new_connector)
        {
            connector.Key = new_connector.ID;
            connector.ConnectorGeometryStyle = new_connector.ConnectorGeometryStyle;
            connector.CornerRadius = new_connector.CornerRadius;
        }
    }

    public BitmapImage Image
    {
        get => _image;
        // A null image falls back to a 21 by 29.7 cm page. Otherwise, pixels are divided by
        // 96/2.54 ≈ 37.795 DIPs per centimetre; for example, a 794-wide image gives 794 / 37.795 ≈
        // 21.0 cm.
        set
        {
            _image = value;
            diagram.PageSettings.PageHeight = _image is { } ? _image.Height / 37.795275590551185 : 29.7;
            diagram.PageSettings.PageWidth = _image is { } ? _image.Width / 37.795275590551185 : 21;
            diagram.PageSettings.PageBackground = new ImageBrush(value);
        }
    }

    /// <summary>
    /// Serializes the full graph into Diagram.Data and saves it in the background; every call
    /// rewrites the whole layout, not just a change.
    /// </summary>
    private void SaveDiagram()
    {
        if (_disablesave)
            return;

        using (var stream = new MemoryStream())
        {
            // The background is swapped to plain white only while Save runs, so the serialized
            // page carries a white brush instead of the image; the image brush is put back
            // straight afterwards.
            var brush = diagram.PageSettings.PageBackground;
            diagram.PageSettings.PageBackground = new SolidColorBrush(Colors.White);
            (diagram.Info as IGraphInfo).Save(stream);
            diagram.PageSettings.PageBackground = brush;

            // The saved text is the UTF-8 form of the stream, which DoLoadDiagram reverses with
            // Encoding.UTF8.GetBytes.
            Diagram.Data = Encoding.UTF8.GetString(stream.ToArray());

            var client = new Client<QuoteDiagram>();
            // A failed save is reported to the user.
            client.Save(Diagram, "", (d, err) =>
            {
                // The callback may run off the UI thread, so the message box is marshalled through
                // the Dispatcher.
                if (err is { })
                    Dispatcher.InvokeAsync(() => { MessageBox.Show("Error Saving Diagram"); });
            });
        }
    }

    /// <summary>
    /// Both collections are cleared first, so a missing or blank Data string leaves an empty
    /// diagram rather than the previous one.
    /// </summary>
    private void DoLoadDiagram()
    {
        (diagram.Connectors as ConnectorCollection).Clear();

        var nodes = (diagram.Nodes as NodeCollection)!;
        nodes.Clear();

        if (Diagram is { } && !string.IsNullOrWhiteSpace(Diagram.Data))
        {
            var data = Encoding.UTF8.GetBytes(Diagram.Data);

            try
            {
                using (var stream = new MemoryStream(data))
                {
                    (diagram.Info as IGraphInfo).Load(stream);
                }

                // Loading fills the node collection, and each node's template is then restored by
                // its model type; connectors are not revisited here.
                foreach (var item in nodes)
                    // This is used for nodes that have been added from a stencil and then loaded from the saved data
                {
                    if (item is QuoteDiagramSymbolModel t)
                        LoadSymbolContent(t, ((item as QuoteDiagramSymbolModel).Key as object).ToString());
                    else if (item is QuoteDiagramAreaModel a)
                        LoadAreaContent(a, ((item as QuoteDiagramAreaModel).Key as object).ToString());
                    else if (item is QuoteDiagramScalerModel s)
                        LoadScalerContent(s);
                }
            }
            catch (Exception)
            {
                // Any failure in parsing or restoring templates ends in this one message, and the
                // nodes that loaded before the failure stay on the canvas.
                MessageBox.Show("Error Loading Diagram");
            }
        }

    }

    /// <summary>
    /// Every handler is detached before loading and re-attached after, so the load itself does not
    /// fire handlers that call SaveDiagram, and repeated Diagram assignments never attach a handler
    /// twice.
    /// </summary>
    private void LoadDiagram()
    {
        (diagram.Info as IGraphInfo).ItemAdded -= ItemAddedEvent;
        (diagram.Info as IGraphInfo).ItemTappedEvent -= Diagram_ItemTappedEvent;
        (diagram.Info as IGraphInfo).ConnectorSourceChangedEvent -= QuoteDiagramControl_ConnectorSourceChangedEvent;
        (diagram.Info as IGraphInfo).ConnectorTargetChangedEvent -= QuoteDiagramControl_ConnectorTargetChangedEvent;
        (diagram.Info as IGraphInfo).ItemSelectedEvent -= QuoteDiagramControl_ItemSelectedEvent;
        (diagram.Info as IGraphInfo).ItemUnSelectedEvent -= QuoteDiagramControl_ItemUnSelectedEvent;
        (diagram.Info as IGraphInfo).AnnotationChanged -= QuoteDiagramControl_AnnotationChanged;

        (diagram.Info as IGraphInfo).HistoryChangedEvent -= Diagram_HistoryChangedEvent;

        // Remove the ability to resize, rotate, or edit text while loading
        diagram.Constraints = GraphConstraints.Default & ~(GraphConstraints.RotateNode | GraphConstraints.CanResize | GraphConstraints.PageEditable | GraphConstraints.ReadOnly | GraphConstraints.Tooltip);
        DoLoadDiagram();
        // Runs after loading so that the scale text and button state reflect any scaler in the
        // loaded data.
        CheckScalers();

        (diagram.Info as IGraphInfo).ItemAdded += ItemAddedEvent;
        (diagram.Info as IGraphInfo).ItemTappedEvent += Diagram_ItemTappedEvent;
        (diagram.Info as IGraphInfo).HistoryChangedEvent += Diagram_HistoryChangedEvent;

        (diagram.Info as IGraphInfo).ConnectorSourceChangedEvent += QuoteDiagramControl_ConnectorSourceChangedEvent;
        (diagram.Info as IGraphInfo).ConnectorTargetChangedEvent += QuoteDiagramControl_ConnectorTargetChangedEvent;
        (diagram.Info as IGraphInfo).ItemSelectedEvent += QuoteDiagramControl_ItemSelectedEvent; 
        (diagram.Info as IGraphInfo).ItemUnSelectedEvent += QuoteDiagramControl_ItemUnSelectedEvent;
        (diagram.Info as IGraphInfo).AnnotationChanged += QuoteDiagramControl_AnnotationChanged;

        // Full editing comes back only once loading and re-subscription are done, and the view is
        // then reset to 100% zoom.
        diagram.Constraints = GraphConstraints.Default;
        (diagram.Info as IGraphInfo).Commands.Zoom.Execute(new ZoomPositionParameter
            {
                ZoomCommand = ZoomCommand.NoZoom,
                ZoomTo = 1.0
            }
        );
    }

    private void QuoteDiagramControl_AnnotationChanged(object? sender, ChangeEventArgs<object, AnnotationChangedEventArgs> args)
    {
        CheckScalers();
        SaveDiagram();
    }

    /// <summary>
    /// Returns 100 when there is no scaler node or its first annotation is not a number. Otherwise
    /// it divides the annotation by ten times the scaler's UnitWidth and rounds: an annotation of
    /// "5000" on a scaler with UnitWidth 0.5 gives 5000 / 5 = 1000.
    /// </summary>
    private double GetDiagramScale()
    {
        double result = 100;

        // Only the first scaler in node order counts, even if several exist.
        if (((diagram.Nodes as NodeCollection)!.OfType<QuoteDiagramScalerModel>()
                .FirstOrDefault() is { } scaler)
           )
        {
            if (double.TryParse(
                    (scaler.Annotations as AnnotationCollection)?.FirstOrDefault()?.Content as string,
                    out var parsed_resut))
            {
                result = Math.Round(parsed_resut / (scaler.UnitWidth * 10));
            }
        }

        return result;

    }

    private void CheckScalers()
    {
        // The value is already rounded, so the display reads like "1:1000.00".
        ScaleBox.Text = $"1:{GetDiagramScale():F2}";
        
        // The button stays enabled only while the diagram has no scaler node, which limits scalers
        // added this way to one.
        ScaleButton.IsEnabled = !((diagram.Nodes as NodeCollection)?
            .OfType<QuoteDiagramScalerModel>().Any() ?? false);
    }

    private void ScaleButton_Click(object sender, RoutedEventArgs e)
    {
        // The new scaler starts at offset (5, 1) with a 0.5 by 0.1 unit size; the handler then
        // refreshes the scale and saves at once, instead of waiting for a history event.
        var scaler = QuoteDiagramSymbolCache.CreateScaler();
        scaler.OffsetX = 5;
        scaler.OffsetY = 1;
        scaler.UnitHeight = 0.1;
        scaler.UnitWidth = 0.5;
        scaler.ContentTemplate = QuoteDiagramSymbolCache.ScalerTemplate();
        
        (diagram.Nodes as NodeCollection)?.Add(scaler);    

        CheckScalers();
        SaveDiagram();
    }

    private void Diagram_ItemTappedEvent(object? sender, ItemTappedEventArgs args)
    {
        Logger.Send(LogType.All, "", "ItemTapped");
        CheckScalers();
    }

    private void QuoteDiagramControl_ItemUnSelectedEvent(object? sender, DiagramEventArgs args)
    {
        Logger.Send(LogType.All, "", "ItemUnSelected");
        CheckScalers();
    }

    private void QuoteDiagramControl_ItemSelectedEvent(object? sender, DiagramEventArgs args)
    {
        Logger.Send(LogType.All, "", "ItemSelected");
        CheckScalers();
    }

    private void QuoteDiagramControl_ConnectorTargetChangedEvent(object? sender, ChangeEventArgs<object, ConnectorChangedEventArgs> args)
    {
        Logger.Send(LogType.All, "", "ConnectorTargetChanged");
        CheckScalers();
    }

    private void QuoteDiagramControl_ConnectorSourceChangedEvent(object? sender, ChangeEventArgs<object, ConnectorChangedEventArgs> args)
    {
        Logger.Send(LogType.All, "", "ConnectorSourceChanged");
        CheckScalers();
    }

    // This is for copy/paste and duplicate to copy the metadata
    // needed on nodes that have been added from a stencil
    private void ItemAddedEvent(object? sender, ItemAddedEventArgs args)
    {
        try
        {
            _disablesave = true;

            // Only nodes and connectors added to a CustomDiagram sender are handled; any other
            // item passes through unchanged.
            if (sender is CustomDiagram diagram && (diagram.Nodes as NodeCollection) is { } nodes)
            {
                if ((args.Item as NodeViewModel) is { } node)
                {
                    // Scalers need only their shared template; other nodes copy identity and
                    // visuals from the item they were created from.
                    if (node is QuoteDiagramScalerModel)
                    {
                        node.ContentTemplate = QuoteDiagramSymbolCache.ScalerTemplate();
                    }
                    else if (args.OriginalSource as NodeViewModel is { } original)
                    {
                        // The new node's Key becomes the source item's ID, so copies of a stencil
                        // entry all share the key that LoadSymbolContent and LoadAreaContent match
                        // on.
                        node.Key = original.ID;
                        node.Content = original.Content;
                        node.ContentTemplate = original.ContentTemplate;

                        // The first annotation is set to one more than the number of nodes already
                        // sharing this key, which numbers copies of the same entry in sequence.
                        var siblings = nodes.Where(x => Equals(x.Key, node.Key)).ToArray();

                        if (node.Annotations is AnnotationCollection annotationCollection
                            && annotationCollection.FirstOrDefault() is AnnotationEditorViewModel editorViewModel)
                        {
                            editorViewModel.Content = $"{siblings.Length + 1}";
                        }

                    }

                    // Both unit sizes are multiplied by 37.795275590551185 / 10; for example, a
                    // UnitWidth of 0.5 becomes about 1.89.
                    node.UnitHeight = node.UnitHeight * 37.795275590551185 / 10 ;
                    node.UnitWidth = node.UnitWidth * 37.795275590551185 / 10;
                }
                else if (args.Item as QuoteDiagramConnectorModel is { } connector)
                {
                    LoadConnectorContent(connector, (args.OriginalSource as ConnectorViewModel)?.ID?.ToString());
                }
            }
        }
        finally
        {
            _disablesave = false;
        }
    }

    /// <summary>
    /// Each undoable change ends here, so every edit recorded in history leads to a full re-save.
    /// </summary>
    private void Diagram_HistoryChangedEvent(object? sender, HistoryChangedEventArgs args)
    {
        Logger.Send(LogType.All, "", $"HistoryChanged {args.Item.Mode}");

        CheckScalers();
        SaveDiagram();
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        var diagram = Diagram;
    }

    private void PickingList_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is created unless the user confirms.
        if (!MessageWindow.ShowYesNo("Create a new Costing Sheet?", "Confirm"))
            return;

        using (new WaitCursor())
        {
            // The cost sheet header is saved before any lines are built, and each line links to it
            // through cost_sheet.ID.
            var cost_sheet = new QuoteCostSheet();

            cost_sheet.Quote.ID = Diagram.Quote.ID;
            cost_sheet.Description = Diagram.Description;
            
            var client = new Client<QuoteCostSheet>();

            client.Save(cost_sheet, "Created from Diagram");

            var scale = GetDiagramScale();

            List<QuoteCostSheetItem> items = new List<QuoteCostSheetItem>();

            var diagram_nodes = (diagram.Nodes as NodeCollection)!;

            // Kit IDs come from cached symbols whose ID equals any node key. One MultiQuery then
            // fetches those kits and all their products, instead of one query per node.
            var keys = diagram_nodes.Select(x => x.Key as object).Distinct().ToList();
            var kit_ids = QuoteDiagramSymbolCache.Symbols.Where(x => keys.Contains(x.ID)).Select(x => x.KitID).Distinct().ToArray();

            MultiQuery mq = new MultiQuery();

            mq.Add<Kit>(Filter<Kit>.Where(x => x.ID).InList(kit_ids));
            mq.Add<KitProduct>(Filter<KitProduct>.Where(x => x.Kit.ID).InList(kit_ids));

            mq.Query();

            var kits = mq.Get<Kit>().ToObjects<Kit>();
            var kitProducts = mq.Get<KitProduct>().ToObjects<KitProduct>();

            int idx = 1;

            // Each symbol node adds a Title line, followed by one Product line per product of its
            // kit, with Qty taken from the kit multiplier. Sequence keeps counting across all
            // lines: a first symbol whose kit has three products takes sequences 1 to 4, and the
            // next title takes 5.
            foreach (var symbol in diagram_nodes.Where(x => x is QuoteDiagramSymbolModel))
            {
                var item = new QuoteCostSheetItem
                {
                    Type = QuoteCostSheetItemLineType.Title,
                    Description = $"{symbol.Name} {(symbol.Annotations as AnnotationCollection)?.FirstOrDefault()?.Content}".Trim(),
                    CostSheet = { ID = cost_sheet.ID },
                    Sequence = idx++
                };

                items.Add(item);

                var master = QuoteDiagramSymbolCache.Symbols.FirstOrDefault(x => Equals(x.ID, symbol.Key));

                // A symbol with no cached master, or whose kit is not found, still gets its title
                // line but no products.
                if(kits.FirstOrDefault(x => x.ID == master?.KitID) is { } kit)
                {
                    foreach(var kitProduct in kitProducts.Where(x => x.Kit.ID == kit.ID))
                    {
                        var linked_item = new QuoteCostSheetItem
                        {
                            Type = QuoteCostSheetItemLineType.Product,
                            Product = { ID = kitProduct.Product.ID },
                            Description = "",
                            CostSheet = { ID = cost_sheet.ID },
                            Qty = kitProduct.Multiplier,
                            Sequence = idx++
                        };

                        // The product reference is synchronised from the kit's product so that its
                        // name can fill the line description.
                        linked_item.Product.Synchronise(kitProduct.Product);
                        linked_item.Description = linked_item.Product.Name;

                        items.Add(linked_item);
                    }
                }
            }

            if (items.Any())
            {
                var itemClient = new Client<QuoteCostSheetItem>();
                itemClient.Save(items);
            }
        }
    }

    private void TakeOff_Click(object sender, RoutedEventArgs e)
    {
        using var cursor = new WaitCursor();

        const double metres_to_mm = 10.0;

        var scaler = GetDiagramScale();

        List<QuoteTakeoff> takeoffs = new List<QuoteTakeoff>();
        var takeoffClient = new Client<QuoteTakeoff>();

        // All existing takeoffs for this diagram are fetched once; each row matched below is
        // removed from this table, so the rows left at the end belong to area nodes that no longer
        // exist.
        var current_takeoffs = takeoffClient.Query(Filter<QuoteTakeoff>.Where(x => x.Diagram.ID).IsEqualTo(this.Diagram.ID));

        // Create new takeoffs or update existing
        foreach (var node in (diagram.Nodes as NodeCollection)!.Where(x => x is QuoteDiagramAreaModel))
        {
            // An area node and its takeoff are matched on the node's InternalID, stored as text in
            // DiagramObject.
            var id = (Guid)CoreUtils.GetPropertyValue(node.Info, "InternalID");
            QuoteTakeoff takeoff = null;

            var current_takeoff = current_takeoffs.Rows.FirstOrDefault(r => Equals(r.Get<QuoteTakeoff, string>(x => x.DiagramObject), id.ToString()));

            if (current_takeoff is { })
            {
                takeoff = current_takeoff.ToObject<QuoteTakeoff>();
                current_takeoffs.Rows.Remove(current_takeoff);
            }
            else
            {
                // An unmatched area gets a new takeoff linked to this diagram's quote and to this
                // diagram.
                takeoff = new QuoteTakeoff();
                takeoff.Quote.ID = this.Diagram.Quote.ID;
                takeoff.Diagram.ID = this.Diagram.ID;
                takeoff.DiagramObject = id.ToString();
            }
            
            // The description comes from the area's first annotation, or null if it has none.
            takeoff.Description = (node.Annotations as AnnotationCollection)?.FirstOrDefault()?.Content?.ToString();

            // Length comes from UnitHeight and width from UnitWidth, each multiplied by the
            // diagram scale and by 10, then rounded. At a scale of 100, a UnitHeight of 2 gives 2
            // × 100 × 10 = 2000.
            takeoff.Dimensions.Set(new QuoteTakeOffUnit { HasLength = true, HasWidth = true, Formula = "[x] * [y]", Format = "[x] * [y]" }, 0, Math.Round(node.UnitHeight * scaler * metres_to_mm), Math.Round(node.UnitWidth * scaler * metres_to_mm), 0, 0);

            takeoffs.Add(takeoff);
        }

        if (takeoffs.Any())
        {
            var client = new Client<QuoteTakeoff>();
            client.Save(takeoffs);
        }

        // The list is reused to hold delete stubs, which carry only the ID of each leftover row.
        takeoffs.Clear();

        // Delete removed takeoffs
        foreach (var row in current_takeoffs.Rows)
        {
            takeoffs.Add(new QuoteTakeoff { ID = row.Get<QuoteTakeoff, Guid>(x => x.ID) });
        }

        if (takeoffs.Any())
        {
            var client = new Client<QuoteTakeoff>();
            client.Delete(takeoffs);
        }

        MessageBox.Show("Done");

    }

    private void Zoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still building the tree, before the
        // diagram field is assigned.
        if(diagram is null) return;

        (diagram.Info as IGraphInfo).Commands.Zoom.Execute(new ZoomPositionParameter
        {
            ZoomCommand = ZoomCommand.NoZoom,
            ZoomTo = e.NewValue / 100.0
        }
        );
        
        Logger.Send(LogType.All, "", $"Zoomed to {e.NewValue / 100.0:F4}");
    }

    private void EditStencil_Click(object sender, RoutedEventArgs e)
    {
        // The master list to open depends on which stencil the selected tab holds; any stencil
        // that is not areas or symbols is treated as connectors.
        if (!((Stencils.SelectedItem as DynamicTabItem)?.Content is Stencil stencil))
            return;

        Window window;

        if (stencil == areas)   
           window = new MasterList(typeof(QuoteDiagramArea));
        else if (stencil == symbols)
            window = new MasterList(typeof(QuoteDiagramSymbol));
        else
            window = new MasterList(typeof(QuoteDiagramConnector));

        // Only when the dialog returns true is the cache refreshed and rebound to all three
        // stencils, so the palettes show the edited entries.
        if (window.ShowDialog() ?? false)
        {
            QuoteDiagramSymbolCache.Refresh();

            areas.SymbolSource = QuoteDiagramSymbolCache.Areas;
            symbols.SymbolSource = QuoteDiagramSymbolCache.Symbols;
            connectors.SymbolSource = QuoteDiagramSymbolCache.Connectors;
        }

    }

}
