/*
 * A grid column for an image link on entity T, with a right-click menu to load, save, copy, paste
 * and clear the row's image. Every change ends in SaveBitmapToDatabase, which finds or stores the
 * picture as a Document and then saves the row's entity with the new link. The result is copied
 * into the grid row only after that save succeeds. A copied image goes to the clipboard as a tuple
 * of ID, file name and bitmap. A later paste can then reuse the existing Document ID, so the
 * picture is not uploaded a second time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Clients;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.Configuration;
using ObmeLor.Dxf;

namespace ObmeLor.DynamicGrid;

public class DynamicImageManagerColumn<T> : DynamicImagePreviewColumn<T>
    where T: Entity, IRemotable, IPersistent, new()
{

    /// <summary>
    /// When false, the menu offers only the read-only actions: saving to a file and copying to the
    /// clipboard.
    /// </summary>
    private readonly bool _canupdate;
    
    /// <summary>
    /// Path to the link's FileName, built from the column's property expression with "." separators
    /// and ".FileName" added; it is empty when no property is set.
    /// </summary>
    private string _imagefilename
    {
        get
        {
            if (Property == null)
            {
                return "";
            }

            return CoreUtils.GetFullPropertyName<T, ImageDocumentLink>(Property, ".") + ".FileName";
        }
    }

    private readonly IDynamicGrid _parent;
    
    public DynamicImageManagerColumn(IDynamicGrid parent, Expression<Func<T, ImageDocumentLink>> property, bool canupdate) : base(property)
    {
        _parent = parent;
        _canupdate = canupdate;
        
        // The menu is built fresh for each request from the selected rows, so its items match the
        // row's current image and the clipboard's current contents.
        ContextMenu = CreateImageMenu;
    }

    private MenuItem CreateMenu(string caption, RoutedEventHandler click)
    {
        var result = new MenuItem();
        result.Header = caption;
        result.Click += click;
        return result;
    }

    /// <summary>
    /// A non-empty id means the Document already exists, so the bitmap is not uploaded and only the
    /// link is written. A null bitmap with an empty id, as ClearImage passes, writes an empty link.
    /// </summary>
    private void SaveBitmapToDatabase(CoreRow row, Guid id, string filename, System.Drawing.Bitmap? bitmap)
    {
        Guid _id = id;

        if (bitmap != null && _id == Guid.Empty)
        {
            // The image has been changed, so we need to save it to the database
            byte[] buffer;
            using (MemoryStream ms = new MemoryStream())
            {
                // PNG bytes are both stored and used for the CRC, so the same picture under the
                // same file name maps to one Document.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                buffer = ms.ToArray();
            }

            var crc = CoreUtils.CalculateCRC(buffer);

            var client = new Client<Document>();
            // Reuses a Document whose file name and CRC both match, and fetches only its ID.
            var existing_doc = client
                .Query(Filter<Document>
                    .Where(x => x.FileName).IsEqualTo(Path.GetFileName(filename))
                    .And(x => x.CRC).IsEqualTo(crc),
                    Columns.None<Document>().Add(x => x.ID))
                .Rows.FirstOrDefault()?.ToObject<Document>();

            if (existing_doc == null)
            {
                var doc = new Document()
                {
                    FileName = Path.GetFileName(filename),
                    CRC = crc,
                    TimeStamp = DateTime.Now,
                    Data = buffer
                };
                // Once saved, doc.ID holds the new Document's ID, which is then written into the
                // row's link.
                client.Save(doc, "");
                _id = doc.ID;
            }
            else
            {
                _id = existing_doc.ID;
            }
        }

        // Update the link in the object
        var entity = row.ToObject<T>();
        entity.SetPropertyValue(ImageIDProperty, _id);
        entity.SetPropertyValue(_imagefilename, Path.GetFileName(filename));

        var _entity_client = new Client<T>();
        try
        {
            _entity_client.Save(entity, "");
        }
        catch (Exception e)
        {
            // On failure the grid row is left unchanged, so it stays in step with the stored
            // entity.
            MessageBox.Show("Error - " + e.Message);
            return;
        }
        // The row's ID and file name are updated directly rather than by reloading the grid.
        _parent.UpdateRow(row, ImageIDProperty, _id);
        _parent.UpdateRow(row, _imagefilename, Path.GetFileName(filename), true);

    }

    private ContextMenu CreateImageMenu(CoreRow[] rows)
    {
        // Returning null shows no menu: none for a null selection and none for more than one row.
        if (rows == null) return null;
        if (rows.Length != 1) return null;

        // With exactly one row this is rows[0], the same row every handler below acts on.
        var most_recent = rows[rows.Length - 1];
        // The true argument is passed to every Get of these columns in the class.
        bool _hasimage = most_recent.Get<Guid>(ImageIDProperty, true) != Guid.Empty;
        // Paste is only offered when canupdate is set, for both clipboard formats.
        bool _hasclip = _canupdate && (System.Windows.Clipboard.ContainsData("ProductImage") || System.Windows.Clipboard.ContainsImage());

        ContextMenu result = new ContextMenu();

        if (_canupdate)
        {
            result.Items.Add(CreateMenu("Load From File", (o, e) =>
            {
                LoadImage(rows[0]);
            }));
        }
        if (_hasimage)
        {
            result.Items.Add(CreateMenu("Save To File", (o, e) =>
            {
                SaveImage(rows[0]);
            }));
        }

        if (_hasimage || _hasclip)
        {
            result.Items.Add(new Separator());
        }

        if (_hasimage)
        {
            result.Items.Add(CreateMenu("Copy To Clipboard", (o, e) =>
            {
                CopyImage(rows[0]);
            }));
        }
        if (_hasclip)
        {
            result.Items.Add(CreateMenu("Paste From Clipboard", (o, e) =>
            {
                PasteImage(rows[0]);
            }));
        }

        if (_canupdate && _hasimage)
        {
            result.Items.Add(new Separator());
            result.Items.Add(CreateMenu("Clear Image", (o, e) =>
            {
                ClearImage(rows[0]);
            }));
        }

        return result;
    }

    private void LoadImage(CoreRow row)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|DXF Files (*.dxf)|*.dxf";
        if (openFileDialog.ShowDialog() == true)
        {
            using(new WaitCursor(null))
            {
                // Lower-casing here means the stored file name is lower case, for example
                // "Logo.PNG" is saved as "logo.png".
                var filename = openFileDialog.FileName.ToLower();

                System.Drawing.Bitmap? image;

                if (Path.GetExtension(filename).ToLower().Equals(".dxf"))
                {
                    // The handler is removed again after this load, so each error shows a single
                    // message.
                    DxfUtils.ProcessError onerror = (message) => { MessageBox.Show("Error - " + message); };
                    DxfUtils.OnProcessError += onerror;
                    DxfUtils.DXFToBitmap(filename).GetOk(out image);
                    DxfUtils.OnProcessError -= onerror;
                }
                else
                {
                    // The cast gives null for an image type that isn't a Bitmap, and the load is
                    // then abandoned.
                    image = System.Drawing.Image.FromFile(filename) as System.Drawing.Bitmap;
                }
                if (image == null)
                {
                    MessageBox.Show("Unable to load image from file");
                    return;
                }
                // Guid.Empty forces the bitmap to be encoded and matched or stored as a Document.
                SaveBitmapToDatabase(row, Guid.Empty, filename, image);
            }
        }
    }

    private void SaveImage(CoreRow row)
    {
        // Save To File is only offered when an image exists, but this check also covers a row that
        // has changed since the menu was built.
        var _id = row.Get<Guid>(ImageIDProperty, true);
        if (_id == Guid.Empty) return;

        var _filename = row.Get<string>(_imagefilename, true);

        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.Filter = "Image Files (*.png)|*.png";
        // The stored file name becomes the dialog's suggested name.
        saveFileDialog.FileName = _filename;
        if (saveFileDialog.ShowDialog() == true)
        {
            LoadBitmapFromDatabase(_id)?.Save(saveFileDialog.FileName);
        }
    }

    private void CopyImage(CoreRow row)
    {
        var bitmap = LoadBitmapFromDatabase(row.Get<Guid>(ImageIDProperty, true));
        var image = new Tuple<Guid, string, System.Drawing.Bitmap>(row.Get<Guid>(ImageIDProperty, true), row.Get<string>(_imagefilename, true), bitmap);
        // The custom "ProductImage" format keeps the Document ID with the bitmap, and PasteImage
        // reads that ID first.
        System.Windows.Clipboard.SetData("ProductImage", image);
    }

    private void PasteImage(CoreRow row)
    {
        // Confirmation is asked only when an existing image would be replaced.
        if (row.Get<Guid>(ImageIDProperty, true) != Guid.Empty)
        {
            if (MessageBox.Show("Are you sure you wish to update the image for the selected items(s)?", "Update Images", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        Guid _id = Guid.Empty;
        string _filename = "";
        System.Drawing.Bitmap? image = null;

        // The custom format takes priority over a plain clipboard image.
        if (System.Windows.Clipboard.ContainsData("ProductImage")
            && System.Windows.Clipboard.GetData("ProductImage") is Tuple<Guid, string, System.Drawing.Bitmap?> data)
        {
            _id = data.Item1;
            _filename = data.Item2;
            // A non-empty ID here makes SaveBitmapToDatabase link the existing Document without
            // uploading again.
            image = data.Item3;
        }
        else if (System.Windows.Clipboard.ContainsImage())
        {
            image = ImageUtils.AsPremultipliedBitmap(System.Windows.Clipboard.GetImage());
            // The fallback name is "clip" followed by the current time as year, month, day,
            // 12-hour hour, minute and second, then ".png".
            _filename = String.Format("clip{0:yyyyMMddhhmmss}.png", DateTime.Now);
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Clipboard.GetFileDropList();
                if (files.Count > 0)
                {
                    // The first dropped file's name is kept with a PNG extension, for example
                    // "C:\photos\part.jpg" gives "part.png".
                    _filename = Path.ChangeExtension(Path.GetFileName(files[0]), ".png");
                }
            }
            // An empty ID makes the pasted bitmap go through the CRC match or upload.
            _id = Guid.Empty;
        }
        if (image == null)
        {
            System.Windows.MessageBox.Show("Unable to paste data from clipboard");
            return;
        }
        using(new WaitCursor(null))
        {
            SaveBitmapToDatabase(row, _id, _filename, image);
        }
    }

    private void ClearImage(CoreRow row)
    {
        if (MessageBox.Show("Are you sure you wish to clear the image for the selected product(s)?", "Clear Images", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        using(new WaitCursor(null))
        {
            // A null bitmap and empty name reset the link, so the row's image ID becomes
            // Guid.Empty and its file name becomes empty.
            SaveBitmapToDatabase(row, Guid.Empty, "", null);
        }
    }
}
