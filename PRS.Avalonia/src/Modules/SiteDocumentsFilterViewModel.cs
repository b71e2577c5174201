/*
 * Filters a job's document sets by discipline, type, category, ITP and folder, and shows how many
 * match in the screen title. On activation it loads the tag and ITP lists and, if present, the
 * folder tree, then RefreshScreen turns the stored Settings into captions, enabled flags and the
 * selected folder. Each picker, the folder selection and Reset write an ID into Settings, save it
 * through LocalConfiguration, and rerun BuildSearchPredicate against Documents. Settings, the two
 * lazily created models and the _restoringFolder guard are shared by all these paths, and the
 * models must be loaded before RefreshScreen reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using ObmeLor.Avalonia;
using ObmeLor.Configuration;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules
{
    public partial class SiteDocumentsFilterViewModel : ModuleViewModel
    {
        public Guid JobId { get; set; }
        /// <summary>
        /// Documents and Folders may be null; every use goes through a null-conditional, giving a
        /// count of zero or no folder filter.
        /// </summary>
        public JobDocumentSetModel Documents { get; set; }
        public JobDocumentFolderModel Folders { get; set; }

        [ObservableProperty]
        private string _disciplineCaption = "All Disciplines";

        [ObservableProperty]
        private string _typeCaption = "All Types";

        [ObservableProperty]
        private string _categoryCaption = "All Categories";

        [ObservableProperty]
        private string _itpCaption = "All ITPs";

        /// <summary>
        /// Each flag is true only when at least one entry of that kind is loaded, so a picker with
        /// nothing to offer stays disabled.
        /// </summary>
        [ObservableProperty]
        private bool _disciplineEnabled;
        [ObservableProperty]
        private bool _typeEnabled;
        [ObservableProperty]
        private bool _categoryEnabled;
        [ObservableProperty]
        private bool _itpEnabled;
        [ObservableProperty]
        private CoreTreeNode<Guid> _selectedFolder;
        [ObservableProperty]
        private int _documentCount;

        /// <summary>
        /// Created on first activation; until then the Select commands return early.
        /// </summary>
        private JobDocumentSetTagModel _tagModel;
        private JobITPModel _itpModel;
        /// <summary>
        /// Set while RefreshScreen assigns SelectedFolder, so the change hook does not write the
        /// value back into Settings.
        /// </summary>
        private bool _restoringFolder;

        /// <summary>
        /// Guid.Empty in any ID means "no restriction" for that field in BuildSearchPredicate.
        /// </summary>
        public SiteDocumentsSettings Settings { get; set; } = new SiteDocumentsSettings();

        public SiteDocumentsFilterViewModel()
        {
        }

        public override string Title => $"Documents found ({DocumentCount})";

        protected override async Task OnActivated()
        {
            // ??= keeps the models across activations; the filter lambdas read JobId when they
            // run, not when the model is built, and the tag filter also admits tags whose job ID
            // is empty.
            _tagModel ??= new JobDocumentSetTagModel(DataAccess, () =>
                Filter<JobDocumentSetTag>.Where(x => x.Job.ID).IsEqualTo(JobId).Or(x => x.Job.ID).IsEqualTo(Guid.Empty));
            _itpModel ??= new JobITPModel(DataAccess,
                () => Filter<JobITP>.Where(x => x.Job.ID).IsEqualTo(JobId),
                () => DefaultCacheFileName<JobITPShell>(JobId));
            // The loads run concurrently; only the folder tree is refreshed with true, while tags
            // and ITPs are refreshed with false.
            var tasks = new List<Task>
            {
                _tagModel.RefreshAsync(false),
                _itpModel.RefreshAsync(false),
            };
            if (Folders != null)
                tasks.Add(Folders.RefreshAsync(true));
            await Task.WhenAll(tasks);
            RefreshScreen();
            await base.OnActivated();
        }

        private void RefreshScreen()
        {
            DisciplineEnabled = _tagModel?.Any(x => x.Type == JobDocumentSetTagType.Discipline) ?? false;
            TypeEnabled = _tagModel?.Any(x => x.Type == JobDocumentSetTagType.Type) ?? false;
            CategoryEnabled = _tagModel?.Any(x => x.Type == JobDocumentSetTagType.Category) ?? false;
            ItpEnabled = _itpModel?.Any() ?? false;

            // A stored ID that matches no loaded entry shows the "All" caption, but Settings keeps
            // that ID, so the filter can still exclude documents.
            DisciplineCaption = _tagModel?.FirstOrDefault(x => x.ID == Settings.DisciplineID)?.Description ?? "All Disciplines";
            TypeCaption = _tagModel?.FirstOrDefault(x => x.ID == Settings.TypeID)?.Description ?? "All Types";
            CategoryCaption = _tagModel?.FirstOrDefault(x => x.ID == Settings.CategoryID)?.Description ?? "All Categories";
            ItpCaption = _itpModel?.FirstOrDefault(x => x.ID == Settings.ItpID)?.Description ?? "All ITPs";

            // Without the guard, a stored folder that Find does not return would fire the change
            // hook with null, reset FolderID to Empty and save it.
            _restoringFolder = true;
            SelectedFolder = Folders?.DocumentFolders.Find(Settings.FolderID);
            _restoringFolder = false;

            RecalculateDocuments();
        }

        /// <summary>
        /// Returns (false, null) when the popup is cancelled and (true, null) when Clear is
        /// pressed, because Clear closes with an array holding one null and FirstOrDefault yields
        /// that null.
        /// </summary>
        private async Task<(bool, JobDocumentSetTagShell)> PickTag(JobDocumentSetTagType type, string caption)
        {
            var model = _tagModel;
            var tags = await SelectionViewModel.ExecutePopup<JobDocumentSetTagShell>(m =>
            {
                m.SelectionTitle = caption;
                m.CanSearch = false;
                m.Columns.BeginUpdate()
                    .Add(new AvaloniaDataGridTextColumn<JobDocumentSetTagShell> { Column = x => x.Description, Caption = caption, Width = GridLength.Star })
                    .EndUpdate();
                m.Buttons.Add(new SelectionViewButton
                {
                    Text = "Clear",
                    Command = new RelayCommand(() => m.Close(new object[] { null }))
                });
            }, args =>
            {
                // The loader honours the popup's Force flag and then keeps only tags of the
                // requested type.
                model.Refresh(args.Force);
                return model.Where(x => x.Type == type);
            }, true);
            if (tags is null)
                return (false, null);
            return (true, tags.FirstOrDefault());
        }

        [RelayCommand]
        private async Task SelectDiscipline()
        {
            if (_tagModel is null)
                return;
            var (picked, tag) = await PickTag(JobDocumentSetTagType.Discipline, "Select Discipline");
            if (!picked)
                return;
            // A cleared pick stores Guid.Empty, removing this restriction; a cancelled pick
            // returned above and left Settings unchanged.
            Settings.DisciplineID = tag?.ID ?? Guid.Empty;
            DisciplineCaption = tag?.Description ?? "All Disciplines";
            ApplyChange();
        }

        [RelayCommand]
        private async Task SelectType()
        {
            if (_tagModel is null)
                return;
            var (picked, tag) = await PickTag(JobDocumentSetTagType.Type, "Select Type");
            if (!picked)
                return; 
            Settings.TypeID = tag?.ID ?? Guid.Empty;
            TypeCaption = tag?.Description ?? "All Types";
            ApplyChange();
        }

        [RelayCommand]
        private async Task SelectCategory()
        {
            if (_tagModel is null)
                return;
            var (picked, tag) = await PickTag(JobDocumentSetTagType.Category, "Select Category");
            if (!picked)
                return;
            Settings.CategoryID = tag?.ID ?? Guid.Empty;
            CategoryCaption = tag?.Description ?? "All Categories";
            ApplyChange();
        }

        [RelayCommand]
        private async Task SelectItp()
        {
            // Works like PickTag but offers every loaded ITP with no type filter, and handles
            // cancel and Clear inline.
            if (_itpModel is null)
                return;
            var model = _itpModel;
            var tags = await SelectionViewModel.ExecutePopup<JobITPShell>(m =>
            {
                m.SelectionTitle = "Select ITP";
                m.CanSearch = false;
                m.Columns.BeginUpdate()
                    .Add(new AvaloniaDataGridTextColumn<JobITPShell> { Column = x => x.Description, Caption = "Select ITP", Width = GridLength.Star })
                    .EndUpdate();
                m.Buttons.Add(new SelectionViewButton
                {
                    Text = "Clear",
                    Command = new RelayCommand(() => m.Close(new object[] { null }))
                });
            }, args =>
            {
                model.Refresh(args.Force);
                return model;
            }, true);
            // A null result means the popup was cancelled, so the stored ITP is kept.
            if (tags is null)
                return;
            var tag = tags.FirstOrDefault();
            Settings.ItpID = tag?.ID ?? Guid.Empty;
            ItpCaption = tag?.Description ?? "All ITPs";
            ApplyChange();
        }

        [RelayCommand]
        private void Reset()
        {
            Settings.DisciplineID = Guid.Empty;
            Settings.TypeID = Guid.Empty;
            Settings.CategoryID = Guid.Empty;
            Settings.ItpID = Guid.Empty;
            Settings.FolderID = Guid.Empty;
            LocalConfiguration.Save(Settings);
            RefreshScreen();
        }

        partial void OnSelectedFolderChanged(CoreTreeNode<Guid> value)
        {
            // Skips changes made by RefreshScreen; only user selections are stored and saved.
            if (_restoringFolder)
                return;
            Settings.FolderID = value?.ID ?? Guid.Empty;
            ApplyChange();
        }

        private void ApplyChange()
        {
            // Settings are saved before the search, so the saved state matches the filter just
            // applied.
            LocalConfiguration.Save(Settings);
            RecalculateDocuments();
        }

        /// <summary>
        /// Keeps the module title in step with the count that RecalculateDocuments produces.
        /// </summary>
        partial void OnDocumentCountChanged(int value)
        {
            UpdateTitle($"Documents found ({value})");
        }

        private void RecalculateDocuments()
        {
            Documents?.Search(BuildSearchPredicate(Settings, Folders));
            // Projecting to DocumentSetID does not change the count: every remaining item is
            // counted, duplicates included.
            DocumentCount = Documents?.Items.Select(x => x.DocumentSetID).Count() ?? 0;
        }

        /// <summary>
        /// The returned predicate reads the discipline, type, category and ITP IDs from the
        /// settings object each time it runs, but the folder set is built once here. For example,
        /// with FolderID F and GetChildren returning nodes C1 and C2, folderIds is {C1, C2, F}.
        /// </summary>
        public static Func<JobDocumentSetShell, bool> BuildSearchPredicate(SiteDocumentsSettings settings, JobDocumentFolderModel folders)
        {
            HashSet<Guid> folderIds = null;
            if (settings.FolderID != Guid.Empty && folders != null)
            {
                folderIds = folders.DocumentFolders.GetChildren(settings.FolderID)
                    .Select(node => node.ID)
                    .ToHashSet();
                folderIds.Add(settings.FolderID);
            }
            // When FolderID is set but folders was null, folderIds stays null and the folder
            // clause passes every document.
            return doc =>
                (settings.DisciplineID == Guid.Empty || doc.DisciplineID == settings.DisciplineID)
                && (settings.TypeID == Guid.Empty || doc.TypeID == settings.TypeID)
                && (settings.CategoryID == Guid.Empty || doc.CategoryID == settings.CategoryID)
                && (settings.ItpID == Guid.Empty || doc.ItpID == settings.ItpID)
                && (settings.FolderID == Guid.Empty || folderIds == null || folderIds.Contains(doc.FolderID));
        }
    }
}
