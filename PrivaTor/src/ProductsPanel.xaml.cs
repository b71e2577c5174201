/*
 * A WPF panel for browsing products, in which a group tree filters a product grid and the chosen
 * product feeds a set of detail tabs, an image preview and an image context menu. The constructor
 * loads per-user screen settings and shared product settings on worker threads while grid layouts
 * load and the XAML builds, then waits for both. Setup applies the saved split-view mode and
 * detail tab, hooks product selection and starts the first refreshes. Selecting groups sets the
 * grid's group filter and reloads it, disabling the detail tabs until the grid's after-refresh
 * handler enables them again. Image commands find or create a document record and link every
 * selected product to it, both in the grid and on the server.
 */
using Selnoto.Classes;
using PRS.Shared;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObmeLor.Dxf;
using Lucide = PRS.Shared.Lucide;
using Bitmap = System.Drawing.Bitmap;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace PrivaTor
{
    public partial class ProductsPanel : UserControl, IPanel<Product>
    {
        /// <summary>
        /// Product shown in the detail tabs, replaced on every grid selection and read by sub-page
        /// refreshes and by late image replies; when nothing is selected it becomes a new empty
        /// Product rather than null.
        /// </summary>
        private Product _product = new Product();
        /// <summary>
        /// Settings shared by all users, edited through the toolbar action; its PageSize feeds the
        /// product grid options.
        /// </summary>
        private ProductsGlobalSettings _globalsettings = new ProductsGlobalSettings();
        /// <summary>
        /// Per-user view mode, anchor width and selected detail tab index, saved again whenever any
        /// of these change.
        /// </summary>
        private ProductScreenSettings _settings = new ProductScreenSettings();

        public ProductsPanel()
        {
            // Both loads assign the fields from worker threads; until they finish, the fields hold
            // the default instances created above.
            Task[] tasks = new Task[]{
                Task.Run(() => _settings = new UserConfiguration<ProductScreenSettings>().Load(true)),
                Task.Run(() => _globalsettings = new GlobalConfiguration<ProductsGlobalSettings>().Load(true))
            };

            // Layout settings for all these grid entity names are loaded in one call, before
            // InitializeComponent creates the grids.
            new UserConfiguration<DynamicGridSettings>().LoadAll([
                "ProductGroup",
                "Product",
                "ProductInstance",
                "SupplierProduct",
                "CustomerProduct",
                "PurchaseOrderItem",
                "KitProduct",
                "ProductDocument",
                "ProductSpreadsheet"]);

            InitializeComponent();

            // Waiting only after InitializeComponent lets the settings loads overlap control
            // creation while still making sure the fields hold the loaded values before Setup
            // reads them.
            Task.WaitAll(tasks);

            // A tab is collapsed when the user cannot view the entity behind it;
            // ProductDetails_SelectionChanged ignores tabs that are not visible.
            Pricing.Visibility = Security.CanView<ProductInstance>() ? Visibility.Visible : Visibility.Collapsed;
            Warehousing.Visibility = Security.CanView<StockMovement>() ? Visibility.Visible : Visibility.Collapsed;
            Orders.Visibility = Security.CanView<PurchaseOrderItem>() ? Visibility.Visible : Visibility.Collapsed;

            ProductSuppliers.OnChanged += ProductSuppliers_OnChanged;
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        /// <summary>
        /// Returns the product grid's selected rows under the Product entity name.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>()
            {
                {
                    CoreUtils.EntityName(typeof(Product)), Products.SelectedRows
                }
            };
        }

        public void Setup()
        {
            // Grid and Detail map to their own split modes; every other value, including Full,
            // gives the combined view.
            SplitPanel.View = _settings.ViewType switch
            {
                ScreenViewType.Grid => DynamicSplitPanelView.GridOnly,
                ScreenViewType.Detail => DynamicSplitPanelView.DetailOnly,
                _ => DynamicSplitPanelView.Combined
            };
            SplitPanel.AnchorWidth = _settings.AnchorWidth;
            
            // Grid-only view uses the tag "Grid" and every other view the empty tag;
            // SplitPanel_OnChanged keeps the tag in step when the view changes.
            Products.ColumnsTag = _settings.ViewType == ScreenViewType.Grid ? _settings.ViewType.ToString() : "";
            // Reconfiguring before the first refresh makes the load use the current options, such
            // as the page size set in Products_OnReconfigure.
            Products.Reconfigure();
            Products.Refresh(true, false);
            Products.OnSelectItem += Products_OnSelectItem;

            Groups.Refresh(true, false);

            // The saved index is range-checked against the tab count, so a negative or stale index
            // keeps the default tab.
            if (_settings.SelectedDetailsGrid >= 0 && _settings.SelectedDetailsGrid < ProductDetails.Items.Count)
            {
                ProductDetails.SelectedIndex = _settings.SelectedDetailsGrid;
            }
        }

        public void Shutdown(CancelEventArgs cancel)
        {
            Products.Shutdown();
        }

        // Hook for when buttons are added to the buttons strip
        public void CreateToolbarButtons(IPanelHost host)
        {
            ProductSetupActions.Standard(host);
            host.CreateSetupSeparator();
            ProductSetupActions.ProductSpreadsheetTemplates(host);
            host.CreateSetupAction(new PanelAction()
            {
                Caption = "Products Settings",
                ImageSource = Lucide.shopping_bag,
                    
                OnExecute = (obj) =>
                {
                    // The one shared settings object is edited in a modal list grid; only when the
                    // editor returns true is it saved, the grid reconfigured for a new page size
                    // and the tree refreshed.
                    if (new DynamicItemsListGrid<ProductsGlobalSettings>().EditItems(new[] { _globalsettings }))
                    {
                        new GlobalConfiguration<ProductsGlobalSettings>().Save(_globalsettings);
                        Products.Reconfigure();
                        Refresh();
                    }
                }

            });
        }

        public string SectionName => "Products";

        public DataModel DataModel(Selection selected)
        {
            // Only the IDs of the rows in the given selection are used, turned into an in-list
            // filter on Product.ID for the data model.
            var rows = Products.ExtractValues(x => x.ID, selected).ToArray();
            return new ProductDataModel(FilterBuilder.InList<Product, Guid>(Filter<Product>.Where(x => x.ID), rows));
        }

        private void Products_OnReconfigure(DynamicGridOptions options)
        {
            // Taken from the shared settings each time the grid reconfigures, so a saved page size
            // applies after the next Reconfigure.
            options.PageSize = _globalsettings.PageSize;
        }

        public void Refresh()
        {
            // Reloads only the group tree; the product grid is reloaded by RefreshProducts, which
            // the group selection handler calls.
            Groups.Refresh(false, true);
        }
        
        private void RefreshProducts()
        {
            // The detail tabs stay disabled until Products_AfterRefresh re-enables them, so they
            // cannot be used while the grid is reloading.
            ProductDetails.IsEnabled = false;
            Products.Refresh(false, true);
        }

        public void Heartbeat(TimeSpan time)
        {
        }

       
        private void ProductInstances_OnChanged(object? sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Supplier changes reload the group tree through Refresh.
        /// </summary>
        private void ProductSuppliers_OnChanged(object? sender, EventArgs args)
        {
            Refresh();
        }

        private void Products_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // With several rows selected only the first drives the details; no rows, or null rows,
            // gives an empty Product.
            CoreRow? row = e.Rows?.FirstOrDefault();
            _product = row?.ToObject<Product>() ?? new Product();

            LoadImage(_product.Image.ID);
            RefreshDetailsPage();
        }

        /// <summary>
        /// Only the visible tab is refreshed: Pricing updates three grids, Warehousing two, and any
        /// other tab is either a product control itself or is searched through its whole visual
        /// tree for product controls.
        /// </summary>
        private void RefreshDetailsPage()
        {
            if (ProductDetails.SelectedTab == Pricing)
            {
                RefreshSubPage(ProductInstances);
                RefreshSubPage(ProductSuppliers);
                RefreshSubPage(ProductCustomers);
            }
            else if (ProductDetails.SelectedTab == Warehousing)
            {
                RefreshSubPage(ProductHoldings);
                RefreshSubPage(ProductMovements);
            }
            else if (ProductDetails.SelectedContent is IProductControl control)
            {
                RefreshSubPage(control);
            }
            else if (ProductDetails.SelectedContent is FrameworkElement element)
            {
                foreach (IProductControl child in element.FindVisualChildren<DependencyObject>(true).OfType<IProductControl>())
                {
                    RefreshSubPage(child);
                }
            }
        }
        

        private void LoadImage(Guid imageid)
        {
            // An empty image ID clears the preview at once; any other ID starts an asynchronous
            // query whose callback may run off the UI thread, so UI work there goes through the
            // Dispatcher.
            if (!imageid.Equals(Guid.Empty))
            {
                // Only the ID and Data columns are fetched, for the single document matching the
                // image ID.
                new Client<Document>().Query(
                    FilterBuilder.IsEqualTo(Filter<Document>.Where(x => x.ID), imageid),
                    Columns.None<Document>().Add(x => x.ID, x => x.Data),
                    null,
                    CoreRange.All,
                    (docs, error) =>
                    {
                        if (error != null)
                        {
                            Dispatcher.BeginInvoke(() =>
                            {
                                MessageWindow.ShowError("Error", error, "Error");
                            });
                            return;
                        }
                        var doc = docs.Rows.FirstOrDefault();
                        if (doc != null)
                        {
                            var id = doc.Get<Document, Guid>(x => x.ID);
                            var data = doc.Get<Document, byte[]>(x => x.Data);
                            Bitmap bmp;
                            // Null or empty data leaves the preview as it was.
                            if (data != null && data.Any())
                            {
                                var stream = new MemoryStream(data);
                                bmp = new Bitmap(stream);

                                // The callback can run after the user has selected another
                                // product; the posted check against the current product's image id
                                // keeps a late reply from overwriting the current image. Decoding
                                // happens here, off the UI thread, and only the final assignment is
                                // marshalled back.
                                Dispatcher.BeginInvoke((Guid o) =>
                                {
                                    if (id.Equals(_product.Image.ID))
                                    {
                                        ProductImage.Source = ImageUtils.AsBitmapImage(bmp, false);
                                    } 
                                }, id);
                            }
                        }
                    });
            }
            else
            {
                ProductImage.Source = null;
            }
        }

        private void Products_AfterRefresh(object? sender, AfterRefreshEventArgs args)
        {
            ProductDetails.IsEnabled = true;
        }

        private void RefreshSubPage(IProductControl? control)
        {
            // In grid-only view the detail tabs are hidden, so no sub-page refresh is scheduled.
            if (SplitPanel.View == DynamicSplitPanelView.GridOnly) 
                return;

            Logger.Send(LogType.Information, ClientFactory.UserID, $"ProductsPanel: RefreshSubPage({CoreUtils.EntityName(control.GetType())})");
            
            if (control == null)
                return;
            // The product is assigned now, but the refresh is postponed 100 ms by a one-shot
            // DispatcherTimer on the UI thread; each call creates its own timer.
            control.Product = _product;

            var timer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            timer.Tick += (o, e) =>
            {
                // Stopping first makes each timer fire once.
                timer.Stop();
                // A control that is not yet ready gets true as the first argument, a ready one
                // gets false.
                control.Refresh(!control.IsReady, true);
            };
            timer.Start();
        }

        private void ProductDetails_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // While IsReady is false, tab changes are neither saved nor followed by a refresh.
            if (!IsReady)
                return;
            // Only a newly selected tab that is visible counts, so collapsed tabs without view
            // rights never become the saved tab.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is TabItem {Visibility: Visibility.Visible})
            {
                _settings.SelectedDetailsGrid = ProductDetails.SelectedIndex;

                new UserConfiguration<ProductScreenSettings>().Save(_settings);
                RefreshDetailsPage();
            }
        }

        private void SplitPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
        {
            // Combined maps to Full here, which Setup maps back to Combined, so the view mode and
            // anchor width survive a restart.
            _settings.ViewType = SplitPanel.View switch
            {
                DynamicSplitPanelView.GridOnly => ScreenViewType.Grid,
                DynamicSplitPanelView.DetailOnly => ScreenViewType.Detail,
                _ => ScreenViewType.Full
            };
            _settings.AnchorWidth = SplitPanel.AnchorWidth;
            
            new UserConfiguration<ProductScreenSettings>().Save(_settings);
            var columnsTag = _settings.ViewType == ScreenViewType.Grid ? _settings.ViewType.ToString() : "";
            // The grid reloads only when the tag changes, that is when entering or leaving
            // grid-only view; switching from combined to detail-only keeps the empty tag and skips
            // the reload.
            if (Products.ColumnsTag != columnsTag)
            {
                Products.ColumnsTag = columnsTag;
                ProductDetails.IsEnabled = false;
                Products.Refresh(true, true);
            }
        }
        
        private void ImageMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Load, paste and clear need at least one selected row; save and copy need exactly one
            // row whose image link is valid.
            var selected = Products.SelectedRows.Length != 0;
            var single = Products.SelectedRows.Length == 1 &&
                         Products.SelectedRows.First().IsEntityLinkValid<Product, ImageDocumentLink>(x => x.Image);
            LoadImageFromFile.IsEnabled = selected;
            SaveImageToFile.IsEnabled = single;
            CopyImageToClipboard.IsEnabled = single;
            // Paste also needs either the panel's own "ProductImage" clipboard format or any plain
            // image.
            PasteImageFromClipboard.IsEnabled = selected &&
                                                (Clipboard.ContainsData("ProductImage") ||
                                                 Clipboard.ContainsImage());
            ClearImage.IsEnabled = selected;
        }

        private string SelectedProducts()
        {
            // Comma-joined product codes of the selected rows, used in the confirmation messages.
            return string.Join(", ", Products.SelectedRows.Select(r => r.Get<Product, string>(c => c.Code)));
        }

        private void UpdateProductImages(Guid id, string filename, Bitmap? bitmap)
        {
            // A non-empty ID reuses an existing document as it is; an empty ID with a bitmap
            // stores a PNG document; an empty ID with no bitmap links the selected products to
            // Guid.Empty, clearing their image.
            var docid = id;
            if (bitmap != null && docid == Guid.Empty)
            {
                byte[]? data = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    data = stream.GetBuffer();
                }

                // An existing document with the same file name and CRC is reused, so importing the
                // same image twice creates one document record.
                var crc = CoreUtils.CalculateCRC(data);
                var docrow = new Client<Document>().Query(
                    FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<Document>.Where(x => x.FileName),
                        Path.GetFileName(filename)).And(x => x.CRC), crc), Columns.None<Document>().Add(x => x.ID))
                    .Rows.FirstOrDefault();
                var doc = docrow?.ToObject<Document>();
                if (doc == null)
                {
                    doc = new Document()
                    {
                        FileName = Path.GetFileName(filename),
                        CRC = crc,
                        TimeStamp = DateTime.Now,
                        Data = data
                    };

                    new Client<Document>().Save(doc, "");
                }

                // The ID comes from either the found row or the newly saved document.
                docid = doc.ID;
            }

            var save = new List<Product>();
            // Every selected product gets the same link; the grid rows are updated locally as well
            // so the grid shows the change before the server save completes.
            foreach (var row in Products.SelectedRows)
            {
                var product = row.ToObject<Product>();
                product.Image.ID = docid;
                product.Image.FileName = Path.GetFileName(filename);
                save.Add(product);
                Products.UpdateRow<Product, Guid>(row, x => x.Image.ID, docid, false);
                Products.UpdateRow<Product, string>(row, x => x.Image.FileName, Path.GetFileName(filename), false);
            }

            // The save runs asynchronously; on error the message is shown on the UI thread and the
            // grid is reloaded from the server.
            new Client<Product>().Save(save, "Cleared Product Image", (p, err) =>
            {
                if (err != null)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        MessageWindow.ShowError("Error", err, "Error");
                        Products.Refresh(false, true);
                    });
                }
            });
            Products.Refresh(false, false);
      
            // The preview is set straight from the bitmap, or cleared when there is none.
            ProductImage.Source = bitmap != null ? ImageUtils.AsBitmapImage(bitmap, true) : null;
        }
        private void LoadImageFromFile_Click(object sender, RoutedEventArgs e)
        {
            
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|DXF Files (*.dxf)|*.dxf";
            if (ofd.ShowDialog() == true)
            {
                // The path is lowercased, so the extension test ignores case and the stored file
                // name is lowercase, e.g. "Bolt.PNG" is saved as "bolt.png".
                var path = ofd.FileName.ToLower();
                Progress.Show($"Updating Images: {Path.GetFileName(path)}");
                
                Bitmap? thumbnail = null;

                // DXF drawings are rendered into a bitmap; other files are loaded as images
                // directly.
                if (Path.GetExtension(path).ToLower().Equals(".dxf"))
                {
                    DxfUtils.DXFToBitmap(path).GetOk(out thumbnail);
                }
                else
                {
                    thumbnail = System.Drawing.Image.FromFile(path) as Bitmap;
                }
                
                UpdateProductImages(Guid.Empty, path, thumbnail);
                
                Progress.Close();
                MessageBox.Show($"Imported [{Path.GetFileName(ofd.FileName)}] into [{SelectedProducts()}]");
            }
        }

        private void SaveImageToFile_Click(object sender, RoutedEventArgs e)
        {
            // The first selected row's image file name is the default save name; the menu only
            // enables this with exactly one linked image selected. The displayed preview,
            // converted back to a bitmap, is what gets written.
            string filename =  Products.SelectedRows[0].Get<Product, string>(x => x.Image.FileName);
            Bitmap? bmp = ImageUtils.AsBitmap(ProductImage.Source as BitmapImage);
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Image Files (*.png)|*.png";
            sfd.FileName = filename;
            if (sfd.ShowDialog() == true)
            {
                bmp.Save(sfd.FileName);
            }
        }

        private void CopyImageToClipboard_Click(object sender, RoutedEventArgs e)
        {
            Bitmap? bitmap = ImageUtils.AsBitmap(ProductImage.Source as BitmapImage);
            
            // The clip carries the document ID and file name with the bitmap, so pasting inside
            // the application relinks the same document instead of storing a new one.
            Tuple<Guid, string, Bitmap?> clip = new Tuple<Guid, string, Bitmap?>(
                Products.SelectedRows.First().Get<Product, Guid>(x => x.Image.ID),
                Products.SelectedRows.First().Get<Product, string>(x => x.Image.FileName),
                bitmap);

            Clipboard.SetData("ProductImage", clip);
        }

        private void PasteImageFromClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you wish to update the image for the selected product(s)?", "Update Images", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
             
            Progress.Show("Updating Images");
            
            Guid id = Guid.Empty;
            
            string filename = "";
            
            Bitmap? bitmap = null;
            // The panel's own format is checked first and supplies the existing document ID.
            if (Clipboard.ContainsData("ProductImage"))
            {
                var clip =
                    Clipboard.GetData("ProductImage") as Tuple<Guid, string, Bitmap?>;
                
                (id, filename, bitmap) = clip!;
            } 
            else if (Clipboard.ContainsImage())
            {
                // A plain clipboard image gets a timestamp name, replaced when files are also on
                // the clipboard by the first file's name with a .png extension, e.g. "photo.jpg"
                // becomes "photo.png".
                bitmap = ImageUtils.AsPremultipliedBitmap(Clipboard.GetImage());
                filename = $"clip{DateTime.Now:yyyyMMddhhmmss}.png";
                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList();
                    if (files.Count > 0)
                    {
                        filename = Path.ChangeExtension(Path.GetFileName(files[0]), ".png") ?? "";
                    }
                }
                // An empty ID makes UpdateProductImages store the bitmap, or reuse a document with
                // the same name and CRC.
                id = Guid.Empty;
            }
            
            if (bitmap == null)
            {
                Progress.Close();
                MessageBox.Show("Unable to paste data from clipboard");
                return;
            }

            Progress.Show(string.Empty);
            
            UpdateProductImages(id, filename, bitmap);
            
            Progress.Close();
            MessageBox.Show($"Pasted [{Path.GetFileName(filename)}] into [{SelectedProducts()}]");
        }

        private void ClearImage_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you wish to clear the image for the selected product(s)?", "Clear Images", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            
            Progress.Show("Clearing Images");

            // Empty ID, empty name and no bitmap unlink the image from every selected product.
            UpdateProductImages(Guid.Empty, "", null);
            
            Progress.Close();
            MessageBox.Show($"Cleared image from [{String.Join(", ", SelectedProducts())}]");
        }

        private void Groups_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // Null rows remove the group filter.
            if (e.Rows is null)
            {
                Products.Groups = null;
            }
            else
            {
                var selected = new List<Guid>();
                bool all = false;
                foreach (var row in e.Rows)
                {
                    var groupid = row.Get<ProductGroup, Guid>(x => x.ID);
                    // The group with CoreUtils.FullGuid stands for all groups; finding it stops
                    // the scan and removes the filter.
                    if (groupid == CoreUtils.FullGuid)
                    {
                        all = true;
                        break;
                    }
                    // IDs that Groups.GetChildren returns for each selected group are added to the
                    // filter list.
                    selected.AddRange(Groups.GetChildren(groupid).Select(x => x.Get<ProductGroup, Guid>(x => x.ID)));
                }

                Products.Groups = all ? null : selected.ToArray();
            }

            // Reloads the grid with the new filter, disabling the detail tabs until the refresh
            // completes.
            RefreshProducts();
        }
    }
}
