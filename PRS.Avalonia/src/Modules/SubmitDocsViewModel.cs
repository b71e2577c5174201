/*
 * Lists the current user's unarchived data entry documents and lets them add new ones from the
 * camera or photo library, or merge several into one PDF. A long press on an item turns on
 * selection mode, and that mode swaps the Add menu for the Merge menu. Adding an image reads it,
 * asks for a tag, then saves a Document record and a shell that points to it. Merging loads the
 * data of the selected documents, joins their pages into one PDF, saves that as a new document and
 * entry, and then deletes the originals. A refresh loads documents and tags in parallel.
 */
using Avalonia.Controls;
using Avalonia.Media;

using Selnoto.Classes;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;

using Mapsui.Utilities;

using PRS.Avalonia.Components;

using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;


using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PRS.Avalonia.Modules
{
    public partial class SubmitDocsViewModel: ModuleViewModel
    {
        [ObservableProperty]
        private DataEntryDocumentModel _documents;
        [ObservableProperty]
        private DataEntryTagModel _tags;
        
        [ObservableProperty] private bool _isSelecting;
        /// <summary>
        /// Only one of the two menu buttons is shown at a time: Add outside selection mode, Merge
        /// while selecting.
        /// </summary>
        partial void OnIsSelectingChanged(bool value)
        {
            AddButton.IsVisible = !value;
            MergeButton.IsVisible = value;
        }

        public override string Title => "Submit Docs";
        
        private AvaloniaMenuItem AddButton;
        private AvaloniaMenuItem MergeButton;
        
        public SubmitDocsViewModel()
            : base()
        {
            // Only entries owned by the current user whose Archived value is still
            // DateTime.MinValue are listed. The filter and cache name are passed as factories, not
            // as fixed values.
            Documents = new DataEntryDocumentModel(DataAccess, () => Filter<DataEntryDocument>.Where(x => x.Employee.ID).IsEqualTo(Repositories.Me.ID)
                .And(x => x.Archived).IsEqualTo(DateTime.MinValue), () => DefaultCacheFileName<DataEntryDocumentShell>());

            // All tags are loaded, and their count later decides whether ConfirmScan shows a tag
            // picker.
            Tags = new DataEntryTagModel(DataAccess, () => new Filter<DataEntryTag>().All(), () => DefaultCacheFileName<DataEntryTagShell>());
            
            AddButton = new AvaloniaMenuItem(Images.plus, () =>
            {
                var menu = new CoreMenu<IImage>();
                menu.AddItem("Take Photo", TakePhoto);
                menu.AddItem("Browse Library", BrowseLibrary);
                return menu;
            });

            // Merge starts hidden because IsSelecting starts false, and OnIsSelectingChanged only
            // runs when the value changes.
            MergeButton = new AvaloniaMenuItem(Images.lines, () =>
            {
                var menu = new CoreMenu<IImage>();
                menu.AddItem("Merge Documents", MergeDocuments);
                menu.AddItem("Clear Selection", ClearSelection);
                return menu;
            })
            {
                IsVisible = false
            };
            
            PrimaryMenu.Add(AddButton);
            PrimaryMenu.Add(MergeButton);
            
            // The progress indicator stays on until the first OnRefresh finishes.
            ProgressVisible = true;
        }
        
        private Task<bool> ClearSelection()
        {
            IsSelecting = false;
            Documents.SelectNone();
            return Task.FromResult(true);
        }

        private async Task<bool> MergeDocuments()
        {
            // With nothing selected the merge does nothing and reports success.
            var selected = Documents.Items.Where(x => x.IsSelected).ToArray();
            if(selected.Length == 0)
                return true;

            // Tags are made distinct by ID, so if every selected entry has the same tag, that tag
            // is reused without a prompt. If the tags differ, the user picks one, and cancelling
            // returns false and keeps the selection.
            var tags = (
                from doc in selected
                select (doc.TagID, doc.TagName)).DistinctBy(x => x.Item1).ToArray();
            (Guid ID, string Name) tag;
            if (tags.Length == 1)
                tag = tags[0];
            else
            {
                var result = await SelectTag();
                if (result is null)
                    return false;
                else
                    tag = (result.ID, result.Name);
            }

            var ids = selected.ToArray(x => x.DocumentID);
            
            // Only ID, Data and FileName are loaded, which is all the rendering loop needs. The
            // dictionary is keyed by ID because the query result order is not tied to the
            // selection order.
            var documents = (await Client.QueryAsync<Document>(
                Filter<Document>.Where(x => x.ID).InList(ids),
                Columns.None<Document>().Add(x => x.ID).Add(x => x.Data).Add(x => x.FileName)))
                .ToObjects<Document>().ToDictionary(x => x.ID, x => x);

            PdfDocument pdf = new PdfDocument();
            
            // Pages follow the order of the selection. Each found document adds all of its pages,
            // from 0 to PageCount - 1, and a selected entry whose Document was not returned adds
            // none.
            foreach (var doc in selected)
            {
                if (documents.TryGetValue(doc.DocumentID, out var document))
                {
                    var stream = new MemoryStream(document.Data);
                    var imported = PdfUtils.RenderToPDF(document.FileName, stream).AsLoadedDocument();
                    pdf.ImportPageRange(imported, 0, imported.PageCount - 1);
                }
            }
            
            // Create the new document
            var newDataEntryDocument = Documents.CreateItem();
            newDataEntryDocument.EmployeeID = Repositories.Me.ID;
            newDataEntryDocument.TagID = tag.ID;
            newDataEntryDocument.TagName = tag.Name;

            var newDoc = new Document();
            newDoc.FileName = $"Grouped Document {DateTime.Now:yyyy-MM-dd hh\\:mm\\:ss}.pdf";
            using (var stream = new MemoryStream())
            {
                pdf.Save(stream);
                newDoc.Data = stream.ToArray();
            }
            
            // The CRC and timestamp describe the saved merged bytes, not any of the source files.
            newDoc.CRC = newDoc.Data.CalculateCRC();
            newDoc.TimeStamp = DateTime.Now;

            // Only page 0 of the merged PDF is rendered for the thumbnail. A null render leaves
            // the new entry with no thumbnail.
            var pdfData = await PlatformTools.PdfRenderer.PdfToImageAsync(newDoc.Data, 0, 300);
            if (pdfData is not null)
                newDataEntryDocument.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(pdfData, 256, 256);
            
            // The Document is saved before the entry, because the entry's DocumentID is read from
            // newDoc after this save.
            await Client.SaveAsync(newDoc, "Merged Documents");
            
            newDataEntryDocument.DocumentID = newDoc.ID;
            // Notes from the sources are joined with newlines in selection order. For example,
            // notes "a" and "b" become "a\nb".
            newDataEntryDocument.Note = string.Join('\n', selected.Select(x => x.Note));
            await newDataEntryDocument.SaveAsync("Merged Documents");
            
            // The originals are deleted on the server only after the merged document and entry are
            // saved, and are then removed from the local list.
            await Client.DeleteAsync(selected.Select(x => x.Entity), "Merged into one document");
            
            Documents.DeleteItems(selected);
            
            IsSelecting = false;
            return true;
        }
        
        /// <summary>
        /// Both models refresh at once, and the progress indicator is hidden only when both are
        /// done.
        /// </summary>
        protected override async Task<TimeSpan> OnRefresh()
        {
            await Task.WhenAll(
                Documents.RefreshAsync(),
                Tags.RefreshAsync()
            );

            ProgressVisible = false;
            return TimeSpan.Zero;
        }

        [RelayCommand]
        private void Click(DataEntryDocumentShell shell)
        {
            // In selection mode a tap toggles the item. Deselecting the last selected item leaves
            // selection mode, which brings back the Add button.
            if (IsSelecting)
            {
                shell.IsSelected = !shell.IsSelected;
                if (!Documents.Items.Any(x => x.IsSelected))
                {
                    IsSelecting = false;
                }
            }
            else
            {
                Navigation.Navigate<SubmitDocsEditorViewModel>(model => { model.DataEntryDocument = shell; });
            }
        }

        [RelayCommand]
        private void Hold(DataEntryDocumentShell shell)
        {
            // A long press turns on selection mode and selects the item that was held.
            IsSelecting = true;
            shell.IsSelected = true;
        }
        
        private async Task<bool> AddImage<T,TOptions>(TOptions options)
            where T: MobileDocumentSource
            where TOptions: MobileImageOptions<T>
        {
            MobileDocument? image = null;
            // A failure while getting the image is logged and shown to the user, and image stays
            // null so the method returns false.
            try
            {
                image = await MobileDocument.From(App.TopLevel, options);
            }
            catch (Exception e)
            {
                PlatformTools.Logger.LogExceptionMessage(e);
                await ObmeLor.Avalonia.Dialogs.MessageDialog.ShowError(e);
            }

            if (image is null)
                return false;
            
            if (image.Data.Length == 0)
            {
                await ObmeLor.Avalonia.Dialogs.MessageDialog.ShowMessage("The selected file was empty. No document created.");
                return false;
            }

            var extension = Path.GetExtension(image.FileName);
            // The original file name is dropped and only its extension is kept on a name made from
            // the current time. For example, a ".jpg" file is named "<timestamp>.jpg".
            image.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);

            var shell = Documents.CreateItem();
            // Cancelling the tag picker returns true without saving anything or setting the
            // thumbnail.
            if (!await ConfirmScan(shell))
                return true;

            shell.Thumbnail = ObmeLor.Avalonia.Platform.PlatformTools.ImageTools.CreateThumbnail(image.Data, 256, 256);
            shell.FileName = image.FileName;
       
            ProgressVisible = true;

            var document = new Document
            {
                FileName = image.FileName,
                Data = image.Data,
                CRC = image.Data.CalculateCRC(),
                TimeStamp = DateTime.Now
            };

            // The Document is saved first so the shell can take its ID, and both saves go through
            // the connection-error helper.
            await PRS.Avalonia.Components.ConnectionErrorPopupViewModel.ConnectionErrorScreenIfFail(this, async () =>
            {
                await Client.SaveAsync(document, "Created on Mobile Device");
                shell.DocumentID = document.ID;
                await shell.SaveAsync("Created on Mobile Device");
            });
            ProgressVisible = false;

            return true;
        }

        private async Task<DataEntryTagShell?> SelectTag()
        {
            // The picker takes its rows from the Tags model, has refreshing turned off and shows
            // one Tag column. Only the first selected row is used, and null means cancelled.
            var result = await SelectionViewModel.ExecutePopup<DataEntryTagShell>(model =>
            {
                model.CanRefresh = false;
                model.SelectionTitle = "Choose Tag";
                model.Columns.Add(new AvaloniaDataGridTextColumn<DataEntryTagShell>()
                {
                    Column = x => x.Name,
                    Caption = "Tag",
                    Width = GridLength.Star,
                });
            }, _ => Tags, true);

            return result?.FirstOrDefault();
        }

        private async Task<bool> ConfirmScan(DataEntryDocumentShell shell)
        {
            // The employee is set even when no tag prompt is shown.
            shell.EmployeeID = Repositories.Me.ID;

            // With no tags at all, the prompt is skipped: TagID becomes Guid.Empty and TagName is
            // left as it is.
            if (Tags.ItemCount == 0)
            {
                shell.TagID = Guid.Empty;
                return true;
            }

            var result = await SelectTag();
            if (result is null)
                return false;

            shell.TagID = result.ID;
            shell.TagName = result.Name;

            return true;
        }
        
        /// <summary>
        /// The result of AddImage is ignored, so the menu action always reports success.
        /// </summary>
        private async Task<bool> BrowseLibrary()
        {
            await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions>(PhotoUtils.CreatePhotoLibraryOptions());
            return true;
        }

        /// <summary>
        /// The camera path works like BrowseLibrary, with only the source and options type changed.
        /// </summary>
        private async Task<bool> TakePhoto()
        {
            await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions>(PhotoUtils.CreateCameraOptions());
            return true;
        }

    }
}
