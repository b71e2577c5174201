/*
 * Hosts a job's document sets in a panel with a folder tree, a document grid, tag filter combo
 * boxes, a milestone task list and a thumbnail preview. Refresh first reloads the tag and area
 * lookups, then hands the current Master job to the folder and document grids. Folder selection,
 * the split-panel view, the tag combos and the search box each narrow the document grid and
 * refresh it. Selecting a milestone scopes the task list and fills the preview with that
 * milestone's file thumbnails. The settings object is loaded in Setup, shared with the task list,
 * and saved again from the Job Settings action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObmeLor.Core;
using ObmeLor.Clients;

using ObmeLor.Wpf;

using ObmeLor.DynamicGrid;

using Selnoto.Classes;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using ObmeLor.WPF;
using System.Linq;
using WPF = ObmeLor.WPF;
using ObmeLor.Configuration;

namespace PrivaTor;

/// <summary>
/// Interaction logic for JobDocumentSetPanel.xaml
/// </summary>
public partial class JobDocumentSetPanel : UserControl, IMasterDetailControl<Job>, IBasePanel
{
    
    public Job Master { get; set; }
    private JobDocumentSetSettings _settings = new JobDocumentSetSettings();

    /// <summary>
    /// Last folder picked in the tree; reused when the split panel changes view, so switching back
    /// out of Details restores that folder's documents.
    /// </summary>
    private Guid _folderid = Guid.Empty;

    public JobDocumentSetPanel()
    {
        using var l = new EventSuppressor(Suppress.This);
        InitializeComponent();
    }   
    
    public string SectionName => "Job Document Set";

    public DataModel DataModel(Selection selection)
    {
        // Restricts the model to the documents already loaded in the grid; before any load, Data
        // is null and the ID list is empty.
        var documentids = Documents.Data == null ? new Guid[0] : Documents.Data.ExtractValues<JobDocumentSet, Guid>(x => x.ID).ToArray();

        return new AutoDataModel<JobDocumentSet>(
            FilterBuilder.InList(Filter<JobDocumentSet>.Where(x => x.ID), documentids));
    }

    public event DataModelUpdateEvent OnUpdateDataModel;
    
    private enum Suppress
    {
        This
    };
    
    private static bool GetAreas(CoreTable areas, ComboBox target)
    {
        using var e = new EventSuppressor(Suppress.This);
        // Guid.Empty maps to a blank label so the combo has an empty first choice, which
        // Tag_OnSelectionChanged reads as no filter.
        var lookup = new Dictionary<Guid, string>
        {
            { Guid.Empty, "" }
        };
        // Each ITP is labelled as "Code: Description".
        areas.IntoDictionary<JobITP, Guid, string>(lookup, x => x.ID, r =>
            $"{r.Get<JobITP, string>(c => c.Code, true)}: {r.Get<JobITP, string>(c => c.Description, true)}");
        // The current selection is saved before ItemsSource is replaced and set again afterwards,
        // so a reload keeps the user's choice.
        var value = target.SelectedValue;
        target.ItemsSource = lookup;
        target.SelectedValue = value;
        // True when at least one real entry was added beside the blank one.
        return lookup.Count > 1;
    }
    private static bool GetTags(CoreTable tags, JobDocumentSetTagType type, ComboBox target)
    {
        using var e = new EventSuppressor(Suppress.This);
        var lookup = new Dictionary<Guid, string>
        {
            { Guid.Empty, "" }
        };
        // Only rows of the requested tag type are kept. For example, two Discipline tags give a
        // three-entry lookup and a true result.
        foreach (var row in tags.Rows.Where(x => x.Get<JobDocumentSetTag, JobDocumentSetTagType>(x => x.Type, true).Equals(type)))
        {
            // The indexer is used rather than Add, so a repeated ID overwrites its label instead
            // of throwing.
            lookup[row.Get<JobDocumentSetTag, Guid>(c => c.ID, true)] = row.Get<JobDocumentSetTag, string>(c => c.Description, true);
        } 
        var value = target.SelectedValue;
        target.ItemsSource = lookup;
        target.SelectedValue = value;
        return lookup.Count > 1;
    }

    public void Setup()
    {
        // The same settings instance is passed to the task list and is later edited and saved by
        // JobSettingsClick.
        _settings = new GlobalConfiguration<JobDocumentSetSettings>("").Load();
        
        tasks.Settings = _settings;
        tasks.Refresh(true, false);
        Folders.Refresh(true, false);
    }

    public void Shutdown(CancelEventArgs cancel)
    {
       
    }

    public void Refresh()
    {
        // Tags load before the grids refresh, so the combos are filled before documents are shown.
        LoadDocumentTags();
        
        Folders.Master = Master;
        Folders.Refresh(false, true);
        Documents.Master = Master;
        Documents.Refresh();
    }

    private void LoadDocumentTags()
    {
        // Tags with no job are shared by every job. When a saved Master exists, that job's own
        // tags are ORed in.
        var tagQuery = FilterBuilder.IsEqualTo(Filter<JobDocumentSetTag>.Where(x => x.Job.ID), Guid.Empty);
        if (Master != null && Master.ID != Guid.Empty)
            tagQuery = FilterBuilder.IsEqualTo(tagQuery.Or(x => x.Job.ID), Master.ID);

        // Tags and ITP areas come back in one QueryMultiple call and are read out by entity type
        // below.
        var results = Client.QueryMultiple(
            new KeyedQueryDef<JobDocumentSetTag>(tagQuery,
                Columns.None<JobDocumentSetTag>()
                    .Add(x => x.ID)
                    .Add(x => x.Type)
                    .Add(x=>x.Description),
                new SortOrder<JobDocumentSetTag>(x => x.Description)),
            new KeyedQueryDef<JobITP>(FilterBuilder.IsEqualTo(Filter<JobITP>.Where(x => x.Job.ID), Master?.ID ?? Guid.Empty), 
                Columns.None<JobITP>()
                    .Add(x => x.ID)
                    .Add(x=>x.Code)
                    .Add(x=>x.Description),
                new SortOrder<JobITP>(x => x.Code)));
       
        var tags = results.Get<JobDocumentSetTag>();
        
        GetTags(tags, JobDocumentSetTagType.Discipline, Discipline);
        GetTags(tags, JobDocumentSetTagType.Type, Type);
        GetTags(tags, JobDocumentSetTagType.Category, Category);       
        GetAreas(results.Get<JobITP>(), Area);
    }
    
    public bool IsReady { get; set; }

    public void CreateToolbarButtons(IPanelHost host)
    {
        host.CreateSetupAction(new PanelAction
        {
            Caption = "Job Settings",
            ImageSource = PRS.Shared.Lucide.pencil_ruler,
            OnExecute = JobSettingsClick
        });
    }
    
    private void JobSettingsClick(PanelAction obj)
    {
        // Settings are saved only when the editor returns true.
        if (DynamicGridUtils.EditObject(_settings))
        {
            new GlobalConfiguration<JobDocumentSetSettings>("").Save(_settings);
        }
    }

    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>();
    }

    public void Heartbeat(TimeSpan time)
    {

    }

    private void Folders_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // An empty selection leaves the folder and the document list as they are. Otherwise only
        // the first selected row is used.
        if (e.Rows == null || e.Rows.Length == 0)
            return;
     
        _folderid = e.Rows[0].Get<JobDocumentSetFolder, Guid>(x => x.ID, true);
        LoadDocuments(_folderid);
    }

    private void LoadDocuments(Guid folderID)
    {
        // The grid is limited to the IDs that GetChildFolders returns for the chosen folder.
        Documents.FolderIDs = Folders.GetChildFolders(folderID).Select(x => x.Get<JobDocumentSetFolder, Guid>(x => x.ID)).ToArray();
        Documents.Refresh();
    }

    private void DynamicSplitPanel_OnOnChanged(object sender, DynamicSplitPanelSettings e)
    {
        // Details view passes Guid.Empty instead of the remembered folder.
        LoadDocuments(e.View == DynamicSplitPanelView.Details ? Guid.Empty : _folderid);
    }

    private void Preview_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
          
    }

    private void Documents_OnMileStoneSelected(JobDocumentSetMileStoneBlock? block)
    {
        // Tasks are scoped to the current job and milestone, with Guid.Empty standing in for
        // either one when it is absent.
        tasks.JobID = Master?.ID ?? Guid.Empty;
        tasks.MileStoneID = block?.ID ?? Guid.Empty;
        tasks.Refresh(false, true);
        
        // Files are queried only when the milestone reports attachments. The early return keeps
        // the list from being cleared below.
        if (block != null && block.Attachments > 0)
        {
            var files = new Client<JobDocumentSetMileStoneFile>().Query(
                FilterBuilder.IsEqualTo(Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.ID), block.ID),
                DocumentEditor.RequiredColumns<JobDocumentSetMileStoneFile>()
                    .Add(x => x.ID)
                    .Add(x => x.Document.ID)
                    .Add(x => x.Document.FileName)
                    .Add(x=>x.Thumbnail),
                new SortOrder<JobDocumentSetMileStoneFile>(x => x.Document.FileName));

            // Each preview item is a tuple of file ID, file name, image and the file object.
            // PDFDoubleClick reads the fourth item.
            preview.ItemsSource = files.Rows.Select(r =>
            {
                var document = r.ToObject<JobDocumentSetMileStoneFile>();
                var image = WPF.ImageUtils.LoadImage(document.Thumbnail);
                // A thumbnail that fails to load becomes a white 256×192 placeholder with a grey
                // notice. Otherwise, a non-blank milestone watermark is drawn in light salmon over
                // the thumbnail.
                return new Tuple<Guid, string, BitmapImage, JobDocumentSetMileStoneFile>(document.ID,
                    document.Document.FileName, 
                    image is null ? 
                        WPF.ImageUtils.AsBitmapImage(WPF.ImageUtils.WatermarkImage(WPF.ImageUtils.BitmapFromColor(System.Drawing.Color.White, 256, 192, System.Drawing.Color.Transparent), "No Preview\nAvailable", System.Drawing.Color.LightGray, 0), true) :
                        CoreUtils.IsNullOrWhiteSpace(block.Watermark) ? image : WPF.ImageUtils.AsBitmapImage(WPF.ImageUtils.WatermarkImage(WPF.ImageUtils.AsBitmap(image), block.Watermark, System.Drawing.Color.LightSalmon, 0), true),
                    document);
            }).ToList();

            return;
        }

        preview.ItemsSource = new List<Tuple<Guid, string, BitmapImage, JobDocumentSetMileStoneFile>>();
    }

    private void Tag_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An unselected combo yields null, which would fail the Guid unbox, so it falls back to
        // Guid.Empty. That is also the key of the blank entry.
        Documents.DisciplineID = (Guid)(Discipline.SelectedValue ?? Guid.Empty);
        Documents.TypeID = (Guid)(Type.SelectedValue ?? Guid.Empty);
        Documents.CategoryID = (Guid)(Category.SelectedValue ?? Guid.Empty);
        Documents.AreaID = (Guid)(Area.SelectedValue ?? Guid.Empty);
        Documents.Refresh();
    }

    private void PDFDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var item = sender as ListViewItem;
        // Only preview items built in Documents_OnMileStoneSelected match this tuple type. Any
        // other content is ignored.
        if (item?.Content is Tuple<Guid, string, BitmapImage, JobDocumentSetMileStoneFile> pair)
        {
            // The milestone file opens modally with the editor's buttons hidden.
            new DocumentEditor(pair.Item4)
            {
                ButtonsVisible = false
            }.ShowDialog();
        }
    }

    private void Search_OnKeyUp(object sender, KeyEventArgs e)
    {
        // The search is applied only on these keys, not on every keystroke.
        if (e.Key is Key.Enter or Key.Return or Key.Tab or Key.OemBackTab)
        {
            Documents.SearchText = Search.Text;
            Documents.Refresh();
        }
    }

    private void EditDocumentTags(JobDocumentSetTagType tagtype)
    {
        // The editor is limited to one tag type and to the current job, or to Guid.Empty when
        // there is no Master.
        var editor = new JobDocumentSetTagEditor()
        {
            TagType = tagtype,
            JobID = Master?.ID ?? Guid.Empty
        };
        editor.Refresh(true, true);
        var w = new DynamicContentDialog(editor, false);
        w.Title = $"{tagtype} Document Tags";
        w.ShowDialog();
        
        // Runs after the modal dialog closes, so added or renamed tags show up in the combos while
        // the current selections are kept.
        LoadDocumentTags();
    }
    
    private void DisciplineButton_OnClick(object sender, RoutedEventArgs e)
    {
        EditDocumentTags(JobDocumentSetTagType.Discipline);
    }

    private void TypeButton_OnClick(object sender, RoutedEventArgs e)
    {
        EditDocumentTags(JobDocumentSetTagType.Type);
    }

    private void CategoryButton_OnClick(object sender, RoutedEventArgs e)
    {
        EditDocumentTags(JobDocumentSetTagType.Category);
    }

    private void ShowPreview_OnClick(object sender, RoutedEventArgs e)
    {
        // Opens the preview column at a fixed 260 pixels and hides the show button until the
        // preview is hidden again.
        PreviewColumn.Width = new GridLength(260, GridUnitType.Pixel);
        ShowPreview.Visibility = Visibility.Collapsed;
    }

    private void HidePreview_OnClick(object sender, RoutedEventArgs e)
    {
        // A zero-width column hides the preview while keeping its layout slot, and the show button
        // comes back.
        PreviewColumn.Width = new GridLength(0, GridUnitType.Pixel);
        ShowPreview.Visibility = Visibility.Visible;
    }

    private void Tasks_OnOnChanged(object? sender, EventArgs args)
    {
        // Any change in the task list refreshes the document grid.
        Documents.Refresh();
    }
}
