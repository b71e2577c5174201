/*
 * Adds document-attachment behaviour to a DynamicGrid whose rows are link entities of type
 * TDocument, each pointing at a stored Document. Init hides the raw document columns and installs
 * a template column whose cells are built per row in one of three sizes or in a simpler
 * thumbnail-and-name form, and adds size buttons that rebuild that column. The cell buttons and
 * context menu all go through GetDocuments, which fetches the selected rows' file names and bytes
 * through Client, and then write them to the temp folder, a chosen folder or the clipboard, or
 * hand them to the shell to open or print. New documents arrive from a file dialog or a drag-drop,
 * are saved through Client and then linked as new grid items, while documents dragged from another
 * grid are linked without being saved again. Client must be assigned before any of these paths
 * run.
 */
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Microsoft.Win32;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using Image = System.Windows.Controls.Image;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Only Init subscribes to a grid event (OnReconfigure); the other public methods run only when
    /// outside code calls them, passing the grid's double-click, add, drag and reload events on.
    /// </summary>
    public class DynamicDocumentGridImplementation<TDocument, TEntity, TEntityLink>
        where TDocument : Entity, IEntityDocument<TEntityLink>, new()
        where TEntity : Entity, new()
        where TEntityLink : EntityLink<TEntity>, new()
    {

        /// <summary>
        /// The grid whose columns, buttons, row height and items this class changes; it is set once
        /// in the constructor.
        /// </summary>
        private DynamicGrid<TDocument> _grid;

        public DynamicDocumentGridImplementation(DynamicGrid<TDocument> grid)
        {
            _grid = grid;
        }

        private bool _simpleTemplate = false;
        /// <summary>
        /// Used for every Document query and save. It is null by default, so GetDocuments,
        /// OnDragEnd, AddDocuments and AfterReload throw until it is set.
        /// </summary>
        public IQueryProviderFactory Client { get; set; } = null;

        public bool ShowSupercededColumn { get; set; } = false;

        /// <summary>
        /// Chooses the cell layout and row height: Large gives 100 pixels, Small 60 and Details 30.
        /// Details also shows no thumbnail and adds a last-update column.
        /// </summary>
        public enum DocumentSize
        {
            Large,
            Small,
            Details
        }

        /// <summary>
        /// Read by Init, by the scale buttons and by each new detailed cell. Setting it directly
        /// after Init changes nothing until the grid builds new cells.
        /// </summary>
        public DocumentSize Size { get; set; } = DocumentSize.Large;

        /// <summary>
        /// Switches between the thumbnail-and-name cell and the detailed cell. The setter also sets
        /// row height, 150 when simple and 100 otherwise, and that height stands until a scale
        /// button runs. AfterReload loads thumbnails only while this is true.
        /// </summary>
        public bool SimpleTemplate
        {
            get
            {
                return _simpleTemplate;
            }
            set
            {
                _simpleTemplate = value;
                _grid.RowHeight = value ? 150 : 100;
            }
        }

        /// <summary>
        /// Set Size before calling, because the starting row height is computed here from it.
        /// </summary>
        public void Init()
        {
            // The template binds to these properties itself, so they are kept out of the ordinary
            // visible columns.
            _grid.HiddenColumns.Add(x=>((IEntityDocument)x).Document.ID);
            _grid.HiddenColumns.Add(x=>((IEntityDocument)x).Superceded);
            _grid.HiddenColumns.Add(x=>((IEntityDocument)x).Document.FileName);
            _grid.HiddenColumns.Add(x=>((IEntityDocument)x).Thumbnail);
            _grid.HiddenColumns.Add(x=>((IEntityDocument)x).Notes);
            _grid.HiddenColumns.Add(x=>((IEntityDocument)x).Document.LastUpdate);

            foreach (var column in DocumentEditor.RequiredColumns<TDocument>())
            {
                _grid.HiddenColumns.Add(column);
            }

            // The template column goes in before the buttons. Each button later clears it and
            // recreates it.
            CreateDocumentsColumn();

            CreateScaleButton(DocumentSize.Details, Lucide.list_bullets);

            CreateScaleButton(DocumentSize.Small, Lucide.square);

            CreateScaleButton(DocumentSize.Large, Lucide.grid);

            // Example: Small gives 60 and Details gives 30. The same mapping is repeated in the
            // scale button handler and in CreateDetailedTemplate, so a change must be made in all
            // three places.
            _grid.RowHeight = (Size == DocumentSize.Large) ? 100 : (Size == DocumentSize.Small ? 60 : 30);
            // Turns off column selection and makes the grid a drag target, which the drag handlers
            // below respond to.
            _grid.OnReconfigure += Grid_OnReconfigure;
            
        }

        /// <summary>
        /// The column's cells come from DocumentTemplate, which is called for each row. A new
        /// column is therefore the way to get cells that reflect a changed layout.
        /// </summary>
        private void CreateDocumentsColumn()
        {
            var column = new DynamicTemplateColumn(DocumentTemplate)
            {
                Position = DynamicActionColumnPosition.Start,
                Width = 0,
                HeaderText = "Attached Documents"
            };
            _grid.ActionColumns.Add(column);
        }
        
        /// <summary>
        /// Adds an icon-only grid button at the left position that switches Size to the given
        /// value.
        /// </summary>
        private void CreateScaleButton(DocumentSize size, ImageSource image)
        {
            _grid.AddButton("", image, (_arg1, _arg2) =>
            {
                Size = size;
                _grid.RowHeight = (Size == DocumentSize.Large) ? 100 : (Size == DocumentSize.Small ? 60 : 30);
                // Clears every action column, not only the documents column, then adds a fresh
                // documents column. The new cells are then built with the new Size and height.
                _grid.ActionColumns.Clear();
                CreateDocumentsColumn();
                _grid.Refresh(true,false);
                return false;
            }, DynamicGridButtonPosition.Left);
        }

        private void Grid_OnReconfigure(DynamicGridOptions options)
        {
            options.SelectColumns = false;
            options.DragTarget = true;
        }

        /// <summary>
        /// Opens the first selected row, converted to TDocument, in a modal DocumentEditor with
        /// saving turned off. With no selection nothing happens.
        /// </summary>
        public void DoDoubleClick()
        {
            var document = _grid.SelectedRows.FirstOrDefault()?.ToObject<TDocument>();
            if (document != null)
            {
                var editor = new DocumentEditor(document);
                editor.SaveAllowed = false;
                editor.ShowDialog();
            } 
        }

        /// <summary>
        /// The row argument is not used: each cell gets its values through bindings, which resolve
        /// against the DataContext the grid gives the cell.
        /// </summary>
        private FrameworkElement DocumentTemplate(CoreRow row)
        {
            if(!SimpleTemplate)
                return CreateDetailedTemplate();

            return CreateSimpleTemplate();
        }

        /// <summary>
        /// Builds two rows: an auto-height header and a star-height notes row. For Large and Small
        /// the columns are a fixed image column as wide as the row height, a star title column and
        /// an auto button column. Details uses an auto first column instead and adds a second star
        /// column for the last-update label. Example: Small gives a 60-pixel-high cell whose image
        /// column is 60 pixels wide.
        /// </summary>
        private FrameworkElement CreateDetailedTemplate()
        {
            var size = (Size == DocumentSize.Large) ? 100 : (Size == DocumentSize.Small ? 60 : 30);

            var grid = new Grid
            {
                Height = size,
                ContextMenu = CreateContextMenu(),
            };

            grid.AddRow(GridUnitType.Auto, 1);
            grid.AddRow(GridUnitType.Star, 1);

            if(Size != DocumentSize.Details)
                grid.AddColumn(size);
            else
                grid.AddColumn(GridUnitType.Auto, 1);

            grid.AddColumn(GridUnitType.Star, 1);

            if (Size == DocumentSize.Details)
                grid.AddColumn(GridUnitType.Star, 1);

            grid.AddColumn(GridUnitType.Auto, 1);

            // Details has no thumbnail. Other sizes show one, plus a second image in the tooltip
            // that is bound to the same Thumbnail bytes.
            if (Size != DocumentSize.Details)
            {
                var image = new Image
                {
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(5,2,5,2),
                };
                var zoomImage = new Image();
                // Each binding gets its own converter instance, and both convert the row's
                // Thumbnail bytes into an image source.
                zoomImage.SetBinding(Image.SourceProperty, new Binding("Thumbnail")
                {
                    Converter = new BytesToBitmapImageConverter()
                });
                image.ToolTip = new ToolTip
                {
                    Content = zoomImage
                };
                image.SetBinding(Image.SourceProperty, new Binding("Thumbnail")
                {
                    Converter = new BytesToBitmapImageConverter()
                });



                grid.AddChild(image, 0, 0, 2, 1);
            }

            var panel = new DockPanel();
            grid.AddChild(panel, 0, 1, 1, 1);

            var superceded = new Label
            {
                FontWeight = FontWeights.Bold,
                Content = "*** SUPERCEDED ***",
                Margin = new Thickness(0,0,5,0),
            };
            // The banner's visibility follows the row's Superceded value through the converter, so
            // current documents hide it.
            superceded.SetBinding(UIElement.VisibilityProperty, new Binding("Superceded")
            {
                Converter = new DateTimeToVisibilityConverter()
            });
            superceded.SetValue(DockPanel.DockProperty, Dock.Left);
            panel.Children.Add(superceded);

            var title = new Label
            {
                FontWeight = FontWeights.Bold
            };
            // Binds to the row's flattened Document_FileName value, which is a hidden column set
            // in Init.
            title.SetBinding(ContentControl.ContentProperty, new Binding("Document_FileName"));
            title.SetValue(DockPanel.DockProperty, Dock.Left);
            panel.Children.Add(title);

            if (Size == DocumentSize.Details)
            {
                var lastUpdate = new Label();
                lastUpdate.SetBinding(ContentControl.ContentProperty, new Binding("Document_LastUpdate"));
                // The format shows day/month/year with 24-hour time to the second, after a fixed
                // "Last Updated:" prefix.
                lastUpdate.ContentStringFormat = "Last Updated: {0:dd/MM/yyyy HH:mm:ss}";
                grid.AddChild(lastUpdate, 0, 2, 1,1);
            }
            
            var stack = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
            };
            grid.AddChild(stack, 0, 3, 1, 1);

            // Like every cell button and menu item, this one acts on the grid's current selection,
            // not on the row the cell belongs to.
            var viewDocument = new Button()
            {
                Content = new Image()
                {
                    Source = Lucide.grid
                },
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                Background = new SolidColorBrush(Colors.Transparent),
                Height = 32,
                Width = 32,
                ToolTip = "View Documents",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(ViewDocuments)
            };
            stack.Children.Add(viewDocument);

            var copyDocument = new Button
            {
                Content = new Image()
                {
                    Source = Lucide.copy,

                },
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                Background = new SolidColorBrush(Colors.Transparent),
                Height = 32,
                Width = 32,
                ToolTip = "Copy to Clipboard",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(CopyDocuments)
            };
            stack.Children.Add(copyDocument);

            var saveDocument = new Button()
            {
                Content = new Image()
                {
                    Source = Lucide.download
                },
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                Background = new SolidColorBrush(Colors.Transparent),
                Height = 32,
                Width = 32,
                ToolTip = "Save Documents",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(SaveDocuments)
            };
            stack.Children.Add(saveDocument);

            var printDocument = new Button()
            {
                Content = new Image()
                {
                    Source = Lucide.printer,
                    Margin = new Thickness(2)
                },
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                Background = new SolidColorBrush(Colors.Transparent),
                Height = 32,
                Width = 32,
                ToolTip = "Print Documents",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(PrintDocuments)
            };
            stack.Children.Add(printDocument);

            // Notes are placed with attached properties directly, in the second row across the two
            // columns after the first.
            var notes = new Label();
            notes.SetBinding(ContentControl.ContentProperty, new Binding("Notes"));
            notes.SetValue(Grid.RowProperty, 1);
            notes.SetValue(Grid.ColumnProperty, 1);
            notes.SetValue(Grid.ColumnSpanProperty, 2);
            grid.Children.Add(notes);
            return grid;
        }

        /// <summary>
        /// Each cell gets a new menu, and both templates use it. It offers view, copy and save but
        /// not print.
        /// </summary>
        private ContextMenu CreateContextMenu()
        {
            var menu = new ContextMenu();
            
            menu.Items.Add(new MenuItem
            {
                Header = "View Documents",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(ViewDocuments)
            });
            menu.Items.Add(new MenuItem
            {
                Header = "Copy To Clipboard",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(CopyDocuments)
            });
            menu.Items.Add(new MenuItem
            {
                Header = "Save Documents",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(SaveDocuments)
            });

            return menu;
        }

        /// <summary>
        /// Two rows: a star-height image and an auto-height file-name label. The image binds to
        /// Thumbnail, which AfterReload fills in this mode.
        /// </summary>
        private FrameworkElement CreateSimpleTemplate()
        {
            var grid = new Grid()
            {
                ContextMenu = CreateContextMenu()
            };
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1,GridUnitType.Star)
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1,GridUnitType.Auto)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1,GridUnitType.Star)
            });

            var image = new Image()
            {
                Stretch = Stretch.Uniform,
                Margin = new Thickness(5)
            };
            image.SetBinding(Image.SourceProperty, new Binding("Thumbnail")
            {
                Converter = new BytesToBitmapImageConverter()
            });
            image.SetValue(Grid.RowProperty, 0);
            grid.Children.Add(image);

            var panel = new Label
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 10,
            };
            panel.SetBinding(ContentControl.ContentProperty, new Binding("Document_FileName"));
            panel.SetValue(Grid.RowProperty, 1);
            grid.Children.Add(panel);

            return grid;
        }
        
        /// <summary>
        /// Reads Document.ID from each selected row, then fetches only FileName and Data for those
        /// IDs in one Client query on the calling thread, and passes a FileName-to-bytes dictionary
        /// to the action. Two different documents with the same FileName make ToDictionary throw.
        /// Nothing here stops an empty selection: ViewDocuments does not check, while the other
        /// actions return early.
        /// </summary>
        private void GetDocuments(Action<Dictionary<string, byte[]>> action)
        {
            var rows = _grid.SelectedRows.Select(r => r.Get<IEntityDocument, Guid>(c => c.Document.ID, true)).ToArray();
            
            var files = Client
                .Query<Document>(FilterBuilder.InList(Filter<Document>.Where(x => x.ID), rows), Columns.None<Document>().Add(x=>x.FileName).Add(x=>x.Data))
                .ToDictionary<Document, string, byte[]>(x => x.FileName, x => x.Data);

            if (action != null)
                action(files);
        }

        /// <summary>
        /// Only the name part is cleaned and any directory is dropped; the extension is kept as it
        /// is. Example: "a?b*.pdf" splits into "a", "b" and "" on the invalid characters, which
        /// rejoin as "a_b_" and give "a_b_.pdf".
        /// </summary>
        private static string SanitiseFileName(string filename)
        {
            var path = Path.GetFileNameWithoutExtension(filename);
            var extension = Path.GetExtension(filename);

            path = string.Join("_", path.Split(Path.GetInvalidFileNameChars()));
            return path + extension;
        }

        /// <summary>
        /// There is no selection check here. Each file is written and opened on its own thread-pool
        /// task, so several files open in parallel. A failed write is swallowed and the open is
        /// still attempted.
        /// </summary>
        private void ViewDocuments()
        {
            GetDocuments(files =>
            {
                foreach (var file in files)
                {
                    Task.Run(() =>
                    {
                        // Files go into the shared temp folder under their sanitised names, so a
                        // later document with the same name overwrites the earlier file.
                        var filePath = Path.Combine(Path.GetTempPath(), SanitiseFileName(file.Key));
                        try
                        {
                            File.WriteAllBytes(filePath, file.Value);
                        }
                        catch { }

                        Process.Start(new ProcessStartInfo(filePath)
                        {
                            UseShellExecute = true,
                            Verb = "Open"
                        });
                    });
                }
            });
        }

        
        /// <summary>
        /// Runs on the calling thread, which the clipboard needs because it must be used from an
        /// STA thread. Files are written to temp first because a file drop list carries paths, not
        /// bytes.
        /// </summary>
        private void CopyDocuments()
        {
            var rows = _grid.SelectedRows;
            if (rows is null || !rows.Any())
                return;

            GetDocuments(files =>
            {
                var documents = new StringCollection();
                
                foreach ( var file in files ) {
                    var filePath = Path.Combine(Path.GetTempPath(), SanitiseFileName(file.Key));
                    File.WriteAllBytes(filePath, file.Value);
                    documents.Add(filePath);
                }

                Clipboard.SetFileDropList(documents);
            });
        }

        /// <summary>
        /// The folder dialog comes from Windows Forms. Documents are fetched only after a folder is
        /// picked, and each is written there under its sanitised name, replacing any existing file
        /// with that name.
        /// </summary>
        private void SaveDocuments()
        {
            var rows = _grid.SelectedRows;
            if (rows is null || !rows.Any())
                return;
            
            using ( var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && string.IsNullOrWhiteSpace(dialog.SelectedPath) == false)
                {
                    var root = dialog.SelectedPath;
                
                    GetDocuments(files =>
                    {
                        foreach ( var file in files ) {
                            File.WriteAllBytes(Path.Combine(root,SanitiseFileName(file.Key)), file.Value);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Unlike ViewDocuments, this prints every file one after another on a single background
        /// task, using the shell's print verb with a hidden window.
        /// </summary>
        private void PrintDocuments()
        {
            var rows = _grid.SelectedRows;
            if (rows is null || !rows.Any())
                return;
            
            GetDocuments(files =>
            {
                Task.Run(() =>
                {
                    foreach (var file in files)
                    {
                        var filePath = Path.Combine(Path.GetTempPath(), SanitiseFileName(file.Key));
                        File.WriteAllBytes(filePath, file.Value);

                        Process.Start(new ProcessStartInfo(filePath)
                        {
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = true,
                            Verb = "print"
                        });
                    }
                });
            });
        }
        
        /// <summary>
        /// Copy is offered for ordinary file drops and for FileGroupDescriptor data, the format
        /// used for virtual files dragged from other applications. The event is always marked
        /// handled and true is always returned.
        /// </summary>
        public bool HandleDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) ||
                e.Data.GetDataPresent("FileGroupDescriptor") )
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Each dropped item is a path plus an optional stream. A null stream means a file on disk,
        /// read whole with its last-write time; otherwise the stream is copied and stamped with the
        /// current time. Names are lower-cased, a CRC is taken from the bytes and the list goes to
        /// AddDocuments. True is returned even when HandleFileDrop gives null.
        /// </summary>
        public bool HandleDragDrop(object sender, DragEventArgs e)
        {
            var documents = DocumentUtils.HandleFileDrop(e);

            if (documents is not null)
            {
                var list = new List<Document>();
                foreach(var (path, stream) in documents)
                {
                    var document = new Document()
                    {
                        FileName = Path.GetFileName(path).ToLower()
                    };
                    if (stream is null)
                    {
                        document.Data = File.ReadAllBytes(path);
                        document.TimeStamp = new FileInfo(path).LastWriteTime;
                    }
                    else
                    {
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            document.Data = ms.ToArray();
                            document.TimeStamp = DateTime.Now;
                        }
                    }
                    document.CRC = CoreUtils.CalculateCRC(document.Data);
                    list.Add(document);
                }
                AddDocuments(list);
            }
            return true;
        }

        /// <summary>
        /// Handles rows dragged in from a grid of Document entities by linking the existing
        /// documents rather than saving new ones. Any other entity type returns false and changes
        /// nothing.
        /// </summary>
        public bool OnDragEnd(Type entity, CoreTable table, DragEventArgs e)
        {
            if (entity == typeof(Document))
            {
                var update = false;
                var ids = table.Rows.Select(x => x.Get<Document,Guid>(x => x.ID)).ToArray();
                var columns = Columns.None<Document>().Add(x => x.ID);
                // Each visible column under "Document." is also fetched with the prefix removed.
                // Example: "Document.FileName" adds "FileName", "Document.Tag.Name" adds
                // "Tag.Name", and columns without the prefix add nothing.
                foreach (var column in _grid.VisibleColumns)
                {
                    if (column.ColumnName.StartsWith("Document."))
                    {
                        columns.Add(string.Join<string>('.', column.ColumnName.Split('.').Skip(1)));
                    }
                }

                // Each fetched document becomes a new link item. The grid is marked changed and
                // refreshed only if at least one was found.
                foreach (var document in Client.Query<Document>(FilterBuilder.InList(Filter<Document>.Where(x => x.ID), ids), columns).ToObjects<Document>())
                {
                    var link = _grid.CreateItem();
                    link.Document.CopyFrom(document);
                    _grid.SaveItem(link);
                    update = true;
                }

                if (update)
                {
                    _grid.DoChanged();
                    _grid.Refresh(false, true);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves the new Documents through Client first, with the note "Initial Upload", and only
        /// then copies each one into a new link item. The links therefore copy the documents as
        /// they stand after the save. An empty list does nothing.
        /// </summary>
        private void AddDocuments(IList<Document> documents)
        {
            if (documents.Any())
            {
                Client.Save(documents, "Initial Upload");
                foreach (var document in documents)
                {
                    var link = _grid.CreateItem();
                    link.Document.CopyFrom(document);
                    _grid.SaveItem(link);
                }
                _grid.DoChanged();
                _grid.Refresh(false, true);
            }
        }

        /// <summary>
        /// Reads every picked file fully into memory under a wait cursor, with a lower-cased name,
        /// its last-write time and a CRC, and then hands them to AddDocuments. Cancelling the
        /// dialog does nothing.
        /// </summary>
        public void DoAdd(bool openEditorOnDirectEdit = false)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true
            };
            if (dialog.ShowDialog() == true)
            {
                using (new WaitCursor())
                {
                    var documents = new List<Document>();
                    foreach (var path in dialog.FileNames)
                    {
                        var document = new Document()
                        {
                            FileName = Path.GetFileName(path).ToLower(),
                            TimeStamp = new FileInfo(path).LastWriteTime,
                            Data = File.ReadAllBytes(path),
                        };
                        document.CRC = CoreUtils.CalculateCRC(document.Data);
                        documents.Add(document);
                    }
                    AddDocuments(documents);
                }
            }
        }

        /// <summary>
        /// Only in SimpleTemplate mode: after the grid loads table t, this fetches the Data of
        /// every distinct document ID in one asynchronous query and stores it as each row's
        /// Thumbnail.
        /// </summary>
        public void AfterReload(CoreTable? t, Exception? e, CancellationToken token)
        {
            if (t != null && SimpleTemplate)
            {
                var ids = t.ExtractValues<TDocument, Guid>(x => x.Document.ID, true).Distinct().ToArray();
                Client.Query<Document>(
                        FilterBuilder.InList(Filter<Document>.Where(x => x.ID), ids), Columns.None<Document>().Add(x=>x.ID).Add(x=>x.Data),
                        null, null, (d, _) =>
                        {
                            // If the reload was cancelled in the meantime or the query gave no
                            // result, the rows are left untouched.
                            if (token.IsCancellationRequested) return;
                            if (d == null) return;
                            var thumbnails = d.ToDictionary<Document, Guid, byte[]>(x => x.ID, x => x.Data);
                            foreach (var row in t.Rows)
                            {
                                // Rows whose document has no data keep their existing Thumbnail.
                                // PDF bytes are turned into a bitmap first; other bytes are stored
                                // as they are.
                                if (thumbnails.TryGetValue(row.Get<TDocument,Guid>(x=>x.Document.ID, true), out var thumbnail) && thumbnail != null && thumbnail.Any())
                                {
                                    if(ImageUtils.IsPdf(thumbnail))
                                        thumbnail = ImageUtils.PDFToBitmap(thumbnail);
                                    row.Set<TDocument, byte[]>(x => x.Thumbnail, thumbnail);
                                }
                            }
                            // The rows are changed in place, so the grid only needs to redraw.
                            // BeginInvoke runs that redraw on the grid's dispatcher, whatever
                            // thread the callback ran on.
                            _grid.Dispatcher.BeginInvoke(() =>
                            {
                                _grid.InvalidateGrid();
                            });
                        });
            }
        }
    }
}
