/*
 * Searches products by code or name, previews each product's image and, for users allowed to view
 * stock locations, shows its holdings. Reload queries products using the search box and the filter
 * button, then binds them to the list. Selecting a product loads its image document in the
 * background and refreshes the holdings control. The load, paste and clear image handlers all pass
 * through UpdateProductImages, which stores or reuses a Document and saves the product's image
 * link. Setup must run before any selection when holdings are permitted, because it creates the
 * control that the selection handler uses.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObmeLor.Dxf;

namespace PrivaTor;

public partial class ProductLookupDock : UserControl, IDockPanel
{

    public ProductLookupDock()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Starts as an empty array rather than null, so the Down-key check in Search_KeyUp works
    /// before the first search.
    /// </summary>
    private Product[] Products = Array.Empty<Product>();
    /// <summary>
    /// Setup creates this once and leaves it null when the user cannot view stock locations.
    /// Items_SelectionChanged checks the same permission before touching it.
    /// </summary>
    private ProductHoldingControl _holdings;

    public void Setup()
    {

        if (!Security.CanView<StockLocation>())
            return;

        // Later Setup calls reuse the existing control and only refresh it.
        if (_holdings == null)
        {
            _holdings = new ProductHoldingControl();
            HoldingsTab.Content = _holdings;
            HoldingsTab.Visibility = Visibility.Visible;
        }

        _holdings.Refresh(true, false);
    }

    public void Refresh()
    {
        
    }

    #region Search

    private Filter<Product>? GetSearchFilter()
    {
        // Matches products whose code or name contains the text. Empty text returns null instead
        // of a filter.
        if (!string.IsNullOrEmpty(Search.Text))
            return Filter<Product>.Where(x => x.Code)
                .Contains(Search.Text)
                .Or(x => x.Name)
                .Contains(Search.Text);

        return null;
    }

    private void Reload()
    {
        Filters<Product> filters = new();
        filters.Add(GetSearchFilter());
        filters.Add(FilterButton.GetFilter());
        // When combining yields null, the query gets a None filter rather than null.
        var filter = filters.Combine() ?? new Filter<Product>().None();
        using ( WaitCursor cursor = new() )
        {

            Products = Client.Query(filter, 
                Columns.Required<Product>().Add( x=> x.ID, x => x.Code, x => x.Name, x => x.Image.ID, x => x.Image.FileName)
                , new SortOrder<Product>(x => x.Code)).ToObjects<Product>().ToArray();

            // Products is kept next to ItemsSource so the key handlers can test for results
            // without reading the list.
            Items.ItemsSource = Products;
            if (Products.Any())
            {
                Items.Focus();
                Items.SelectedIndex = 0;

                // The container may not exist yet right after binding, so the item itself is
                // focused only when one is returned. Otherwise the list keeps focus.
                if (Items.ItemContainerGenerator.ContainerFromItem(Items.SelectedItem) is ListBoxItem item)
                {
                    item.Focus();
                }
            }
        }
    }

    #endregion
    #region Selection / Details


    #endregion

    #region Images

    private void UpdateProductImages(Guid id, string filename, System.Drawing.Bitmap? bitmap)
    {

        if (Items.SelectedItem is not Product product)
            return;

        var productImageID = id;

        // Only a bitmap without a known document ID needs storing. An ID passed in from the
        // clipboard is reused as it is, and a null bitmap skips this block.
        if (bitmap != null && productImageID == Guid.Empty)
        {
            byte[] data = null;
            using (var ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                data = ms.GetBuffer();
            }

            // The CRC of the PNG bytes together with the file name identifies an existing
            // document. Loading or pasting the same image twice therefore reuses one document
            // instead of saving a copy.
            var crc = CoreUtils.CalculateCRC(data);

            var document = new Client<Document>().Query(Filter<Document>.Where(x => x.FileName)
                        .IsEqualTo(System.IO.Path.GetFileName(filename))
                        .And(x => x.CRC)
                        .IsEqualTo(crc)
                    , Columns.None<Document>().Add(x => x.ID)).Rows.FirstOrDefault()?.ToObject<Document>();

            if (document == null)
            {
                document = new Document()
                {
                    FileName = System.IO.Path.GetFileName(filename),
                    CRC = crc,
                    TimeStamp = DateTime.Now,
                    Data = data
                };
                new Client<Document>().Save(document, "");
            }

            productImageID = document.ID;


        }
        // The committed value becomes CoreUtils.FullGuid, so the real ID assigned next differs
        // from it and counts as changed when saved, even if it equals the product's earlier image
        // ID.
        product.Image.ID = CoreUtils.FullGuid;
        product.CommitChanges();
        product.Image.ID = productImageID;
        product.Image.FileName = System.IO.Path.GetFileName(filename);

        // The callback form of Save is used, and any error it reports is passed to the Dispatcher
        // before being shown.
        new Client<Product>().Save(product, "Cleared Product Image",
            (p, err) =>
            {
                if (err != null)
                    Dispatcher.BeginInvoke(new Action(() => MessageWindow.ShowError("Could not save product image", err)));
            });

        // Clearing passes a null bitmap, so the preview is emptied along with the stored link.
        Image.Source = bitmap != null ? bitmap.AsBitmapImage(true) : null;


    }

    private System.Drawing.Bitmap? ConvertDXFFile(string filename)
    {

        System.Drawing.Bitmap? bmp = null;

        // Only errors raised while rendering the DXF are caught. They are reported and give a null
        // result.
        using (var fstream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
        {
            try
            {
                bmp = DxfUtils.ProcessImage(fstream, null);                
            }
            catch (Exception ex)
            {
                MessageWindow.ShowError("Could not load DXF file", ex);
                bmp = null;
            }
        }

        return bmp;
    }
    
    private void LoadImageFromFile_Click(object sender, RoutedEventArgs e)
    {
        if (Items.SelectedItem is not Product product)
            return;

        var open = new Microsoft.Win32.OpenFileDialog();
        open.Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|DXF Files (*.dxf)|*.dxf";

        if (open.ShowDialog() == true)
        {
            // The path is lower-cased before use, so the stored document name is lower case too.
            string filename = open.FileName.ToLower();
            Progress.Show("Updating Images: " + System.IO.Path.GetFileName(filename));
            System.Drawing.Bitmap bitmap = null;
            
            if (System.IO.Path.GetExtension(filename).ToLower().Equals(".dxf"))
            {
                bitmap = ConvertDXFFile(filename);
            }
            else
            {
                bitmap = System.Drawing.Image.FromFile(filename) as System.Drawing.Bitmap;
            }

            // Guid.Empty sends the bitmap down the lookup-or-create document path in
            // UpdateProductImages.
            UpdateProductImages(Guid.Empty, filename, bitmap);
            Progress.Close();

            MessageBox.Show($"Imported [{System.IO.Path.GetFileName(open.FileName)}] into [{SelectedProducts()}]");

        }

    }

    private void SaveImageToFile_Click(object sender, RoutedEventArgs e)
    {
        if (Items.SelectedItem is not Product product)
            return;

        // Saves the image currently in the preview, not a fresh copy of the stored document. The
        // dialog suggests the product's stored image file name.
        var bitmap = (Image.Source as System.Windows.Media.Imaging.BitmapImage).AsBitmap();
        var save = new Microsoft.Win32.SaveFileDialog();
        save.Filter = "Image Files (*.png)|*.png";
        save.FileName = product.Image.FileName;
        if (save.ShowDialog() == true)
        {                    
            bitmap.Save(save.FileName);
        }
    }

    private void CopyImageToClipboard_Click(object sender, RoutedEventArgs e)
    {
        if (Items.SelectedItem is not Product product)
            return;

        var bitmap = (Image.Source as System.Windows.Media.Imaging.BitmapImage).AsBitmap();
        // The custom ProductImage format carries the document ID and file name along with the
        // bitmap. Pasting onto another product then links the same document instead of storing a
        // new one.
        var box = new Tuple<Guid, string, System.Drawing.Bitmap>(product.Image.ID, product.Image.FileName, bitmap);
        Clipboard.SetData("ProductImage", box);
    }

    private void PasteImageFromClipboard_Click(object sender, RoutedEventArgs e)
    {
        if (Items.SelectedItem is not Product product)
            return;

        var result = MessageBox.Show($"Are you sure you wish to update the image for the selected product?", "Update Image",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        Progress.Show("Updating Images");

        Guid productImageID = Guid.Empty;
        string filename = "";
        System.Drawing.Bitmap bitmap = null;


        // The custom format is checked first. A plain clipboard image is used only when the custom
        // format is absent.
        if (Clipboard.ContainsData("ProductImage"))
        {
            var data = Clipboard.GetData("ProductImage") as Tuple<Guid, string, System.Drawing.Bitmap>;
            if (data != null)
            {
                productImageID = data.Item1;
                filename = data.Item2;
                bitmap = data.Item3;
            }
        }
        else if (Clipboard.ContainsImage())
        {
            bitmap = Clipboard.GetImage().AsPremultipliedBitmap();
            // A plain image gets a timestamped name. When the clipboard also holds a file list,
            // the first file's name with a .png extension is used instead; for example, photo.jpg
            // becomes photo.png.
            filename = $"clip{DateTime.Now:yyyyMMddhhmmss}.png";
            if (Clipboard.ContainsFileDropList())
            {
                var data = Clipboard.GetFileDropList();
                if (data.Count > 0)
                {
                    filename = System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(data[0]), ".png");
                }
            }
            // An empty ID makes UpdateProductImages store the pasted pixels as a document.
            productImageID = Guid.Empty;
        }

        // Covers both a ProductImage entry that is not the expected tuple and a clipboard holding
        // neither format.
        if (bitmap == null)
        {
            Progress.Close();
            MessageBox.Show("Unable to paste data from clipboard");
            return;
        }

        Progress.Show("");

        UpdateProductImages(productImageID, filename, bitmap);

        Progress.Close();

        MessageBox.Show($"Pasted [{System.IO.Path.GetFileName(filename)}] into [{SelectedProducts()}]");
    }

    private void ClearImage_Click(object sender, RoutedEventArgs e)
    {


        // There is no selection check here. UpdateProductImages returns without changes when no
        // product is selected.
        if (!MessageWindow.ShowYesNo($"Are you sure you wish to clear the image for the selected product?", "Clear Image"))
            return;

        Progress.Show("Clearing Image");

        // An empty ID, an empty name and a null bitmap leave the product with no image link.
        UpdateProductImages(Guid.Empty, "", null);


        Progress.Close();

        MessageBox.Show($"Cleared image from [{string.Join(", ", SelectedProducts())}]");
    }
    
    #endregion

    private string SelectedProducts() => Items.SelectedItem is Product product ? product.Code : "";

    private void Grid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // A drag starts only from a grid tagged with a product while the left button is held. It
        // offers the product itself as copy data.
        if (sender is not Grid grid || grid.Tag is not Product product || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;

        System.Windows.DragDrop.DoDragDrop(grid, product, System.Windows.DragDropEffects.Copy);

    }
    
    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        
    }

    private void Search_KeyUp(object sender, KeyEventArgs e)
    {
        // Enter runs the search. Down moves focus to the first result, which pairs with
        // Items_KeyDown returning focus to the search box on Up from the first row.
        if (e.Key == Key.Enter)
        {
            Reload();
        }
        else if (e.Key == Key.Down && Products.Any())
        {
            Items.Focus();
            Items.SelectedIndex = 0;
            if (Items.ItemContainerGenerator.ContainerFromItem(Items.SelectedItem) is ListBoxItem item)
                item.Focus();
        }
    }

    private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The preview is cleared first so an earlier product's image does not linger while the new
        // one loads.
        Image.Source = null;
        if (e.AddedItems.Count > 0)
        {
            var item = e.AddedItems[0] as Product;
            if ( ! item!.Image.ID.Equals( Guid.Empty ))
            {
                // The document's data is fetched in the background. The callback decodes the
                // bitmap and hands only the assignment to the Dispatcher.
                new Client<Document>()
                    .Query(
                        Filter<Document>.Where(x => x.ID).IsEqualTo(item.Image.ID),
                        Columns.None<Document>().Add(x => x.ID, x => x.Data), null,
                        CoreRange.All, (docs, error) =>
                        {
                            var document = docs.Rows.FirstOrDefault();
                            if (document != null)
                            {
                                var id = document.Get<Document, Guid>(x => x.ID);

                                var data = document.Get<Document, byte[]>(x => x.Data, true);
                                if (data != null && data.Any())
                                {

                                    var image = new System.IO.MemoryStream(data);

                                    System.Drawing.Bitmap bmp = new(image);
                                    Dispatcher.BeginInvoke(new Action<Guid>(
                                            (o) =>
                                            {
                                                // The document ID is compared with the currently
                                                // selected product's image ID. A late response for
                                                // an earlier selection is therefore discarded rather
                                                // than shown.
                                                if (Items.SelectedValue != null && ((Product)Items.SelectedValue).Image.ID == o)
                                                    Image.Source = bmp.AsBitmapImage(false);
                                            }),
                                        id
                                    );
                                }
                            }

                        });
            }
            else
                Image.Source = null;
            // This is the same permission check Setup uses, since _holdings exists only when that
            // check passed and Setup has run.
            if (Security.CanView<StockLocation>())
            {
                _holdings.Product = item;
                _holdings.Refresh(false, true);
            }
        }
        else
        {
            Image.Source = null;
        }
    }

    private void Items_KeyUp(object sender, KeyEventArgs e)
    {
        
    }

    private void Items_KeyDown(object sender, KeyEventArgs e)
    {
        // Up on the first row hands focus back to the search box.
        if (e.Key == Key.Up && Items.SelectedIndex == 0)
        {
            Search.Focus();
        }
    }

    private void ImageMenu_Opened(object sender, RoutedEventArgs e)
    {
        var productSelected = Items.SelectedItem is Product;
        // Save and copy need a stored image, while load, paste and clear need only a selected
        // product. Paste also needs one of the two clipboard formats the paste handler reads.
        var imageSelected = Items.SelectedItem is Product product && !product.Image.ID.Equals(Guid.Empty);
        LoadImageFromFile.IsEnabled = productSelected;
        SaveImageToFile.IsEnabled = imageSelected;
        CopyImageToClipboard.IsEnabled = imageSelected;
        PasteImageFromClipboard.IsEnabled = productSelected && (Clipboard.ContainsData("ProductImage") || Clipboard.ContainsImage());
        ClearImage.IsEnabled = productSelected;
    }

    private void FilterButton_OnFilterRefresh()
    {
        // A changed filter reruns the search with the current text.
        Reload();
    }
}
