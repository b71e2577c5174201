/*
 * Hosts a stock holdings grid for one location, together with product and supplier lookup editors.
 * The constructor stores the location and configures both editors from the schema's editor
 * definitions for StockHolding's Product.ID and PurchaseOrder's Supplier.ID. Once the window has
 * loaded, the grid is given the location and refreshed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.Collections.Generic;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for StockTreatmentWindow.xaml
    /// </summary>
    public partial class StockTreatmentWindow : ThemableWindow
    {
        private readonly Guid _location = Guid.Empty;

        public StockTreatmentWindow(Guid location)
        {
            _location = location;
            // InitializeComponent must run before the editors are touched, because Product,
            // Supplier and Items are set up by it.
            InitializeComponent();

            Product.EditorDefinition = DatabaseSchema.Property(typeof(StockHolding), "Product.ID").Editor as CodePopupEditor;
            // Each editor gets a default host typed to the entity whose property supplies its
            // definition.
            Product.Host = new DefaultDynamicEditorHost<StockHolding>();
            ConfigureEditor(Product);

            Supplier.EditorDefinition = DatabaseSchema.Property(typeof(PurchaseOrder), "Supplier.ID").Editor as CodePopupEditor;
            Supplier.Host = new DefaultDynamicEditorHost<PurchaseOrder>();
            ConfigureEditor(Supplier);
        }

        private void Product_ValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            
        }

        private void Supplier_ValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
        }

        private void ConfigureEditor(BaseDynamicEditorControl editor, BaseEditor definition = null)
        {
            // With no definition passed, as in both constructor calls, the editor keeps the
            // definition already assigned to it.
            if (definition != null)
                editor.EditorDefinition = definition;

            editor.Configure();
            editor.Loaded = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Location is set before Refresh because the grid's reload filters on it.
            Items.Location = _location;
            Items.Refresh(true, true);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
