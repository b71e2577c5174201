/*
 * Shows one job's document sets as a tree grid, with a description column, a details column and
 * one narrow column per milestone slot of each milestone type, and lets the user manage sets,
 * milestones and their files from toolbar buttons, context menus and file drops. Refresh is the
 * hub: it builds a filter from the public selection properties, runs one multi-query for sets,
 * milestones and (once) milestone types, buckets milestones per type and set, and turns each set
 * row into a DocumentSetNode whose cells hold serialized blocks. Data, _milestones, _types and
 * _documentsets are the shared state it fills. Menu actions, drop handling, the export and
 * UpdateNodes all read that state, so they depend on a Refresh having run. Nearly every action
 * saves through a Client and then calls Refresh again to rebuild the whole view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Reports;
using Microsoft.Win32;
using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.XlsIO;
using WpfForm = System.Windows.Forms;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using Drawing = System.Drawing;
using FlowDirection = System.Windows.FlowDirection;
using System.Windows.Documents;
using PRS.Shared;
using ObmeLor.Core.Reports;
using System.Drawing.Imaging;
using ObmeLor.WPF;
using System.Collections;
using System.Windows.Threading;
using Syncfusion.Data;
using Lucide = PRS.Shared.Lucide;
using Syncfusion.Compression.Zip;

namespace PrivaTor
{
    public partial class JobDocumentSetTree : UserControl, IMasterDetailControl<Job, JobDocumentSet>
    {
        /// <summary>
        /// Milestone types keyed by type ID, filled on the first Refresh and kept afterwards. Each
        /// value's SetMileStones and Columns lists are refilled on every Refresh. Context menus,
        /// drops, the export, AddTypes and GetPreviousMileStones all look types up here. Until
        /// Refresh has run it is null.
        /// </summary>
        private Dictionary<Guid, MileStoneType> _types;
        /// <summary>
        /// Milestone rows from the last Refresh. CanCreateNewMileStone, Grid_Drop, the context menu
        /// and GetPreviousMileStones read this table, not fresh server data, so their answers are
        /// only as current as the last Refresh.
        /// </summary>
        private CoreTable _milestones;
        /// <summary>
        /// Toggled by HideRejected_OnClick. When true, Refresh keeps a single milestone per set and
        /// type, which also shrinks each type to one column.
        /// </summary>
        private bool _hidesuperceded;
        /// <summary>
        /// Toggled by FlatList_OnClick. When true, Refresh ignores parent links and places every
        /// set at the top level.
        /// </summary>
        private bool _flatlist;
        /// <summary>
        /// The node collection bound to the grid. Refresh replaces it each time. UpdateNodes edits
        /// its nodes in place, and the Excel export walks its Nodes.
        /// </summary>
        private DocumentSetNodes _documentsets;
        /// <summary>
        /// Toggled by IncludeRetired_OnClick. It starts false, so Refresh adds a filter that keeps
        /// only sets whose Retired date is DateTime.MinValue.
        /// </summary>
        private bool _includeretired;

        /// <summary>
        /// Pairs a milestone row with its type ID, so the per-set lookup built in Refresh can send
        /// each row to the right type bucket without reading the type again.
        /// </summary>
        private struct MileStone
        {
            public Guid TypeID { get; set; }
            public CoreRow Row { get; set; }
        }

        /// <summary>
        /// Per-type cache entry. SetMileStones maps a set ID to that set's milestone rows of this
        /// type, in query order. Columns holds the grid mapping names ("Blocks[Code_n]") this type
        /// owns, which drive the stacked header, the Excel merge width and the type lookup from a
        /// clicked column.
        /// </summary>
        private struct MileStoneType
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public Dictionary<Guid, List<CoreRow>> SetMileStones { get; set; }
            public List<string> Columns { get; set; }
        }

        /// <summary>
        /// The job whose sets are shown. Code in this file that reads its ID falls back to
        /// Guid.Empty when it is null.
        /// </summary>
        public Job Master { get; set; }
        /// <summary>
        /// Base filter for the set query. Refresh adds the folder, discipline, type, category,
        /// area, retired and search conditions on top of it.
        /// </summary>
        public ObmeLor.Core.Filter<JobDocumentSet> MasterDetailFilter
        {
            get
            {
                // With no master job, or one with an empty ID, no sets are returned at all.
                if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
                    return new Filter<JobDocumentSet>().None();
                return Filter<JobDocumentSet>.Where(x => x.Job.ID).IsEqualTo(Master.ID);
            }
        }

        /// <summary>
        /// Folder selection used by Refresh as a filter. The add actions use the first entry as the
        /// folder for new sets, and Add_OnClick refuses to continue when that entry is
        /// CoreUtils.FullGuid.
        /// </summary>
        public Guid[] FolderIDs { get; set; }
        /// <summary>
        /// DisciplineID, TypeID, CategoryID and AreaID each filter the set query when not
        /// Guid.Empty. They are also copied onto every set created by the add actions, so new sets
        /// match the current filter.
        /// </summary>
        public Guid DisciplineID { get; set; }
        public Guid TypeID { get; set; }
        public Guid CategoryID { get; set; }
        public Guid AreaID { get; set; }
        /// <summary>
        /// Free text passed to TextSearch over set code and description. A null or whitespace value
        /// adds no condition.
        /// </summary>
        public string SearchText { get; set; }

        /// <summary>
        /// Set rows from the last Refresh, holding only the columns that query asked for.
        /// MoveToFolder, AddChildDocument and the Excel export look sets up here by ID.
        /// </summary>
        public CoreTable Data { get; private set; }

        /// <summary>
        /// Per-user settings. They are loaded once in the constructor and saved back by
        /// ShowHideDetailsColumn. DetailsVisible sets the width of the details column.
        /// </summary>
        private JobDocumentSetTreeSettings _settings;

        /// <summary>
        /// Raised when the current cell changes. It carries the deserialized block of a milestone
        /// cell, or null for any other cell.
        /// </summary>
        public event JobDocumentSetMileStoneSelected? MileStoneSelected;

        /// <summary>
        /// Wires the toolbar images, loads user settings and hooks the grid's Loaded event. No data
        /// is queried until Refresh is called.
        /// </summary>
        public JobDocumentSetTree()
        {
            InitializeComponent();

            AddImage.Source = Lucide.circle_plus;
            EditImage.Source = Lucide.pencil;
            DeleteImage.Source = Lucide.circle_x;

            _settings = new UserConfiguration<JobDocumentSetTreeSettings>().Load(true);

            // Runs once the grid has its visual tree, since the tree panel is only available from
            // then on. TreeGrid_OnItemsSourceChanged repeats the same height setting after each
            // rebind.
            treeGrid.Loaded += (o, e) =>
            {
                // Row index 1 of the tree panel is collapsed to zero height once the grid has
                // loaded.
                TreeGridHelper.GetTreePanel(treeGrid).RowHeights[1] = 0;
                // After the height change, UpdateDataRow is called for the same row index.
                TreeGridHelper.UpdateDataRow(treeGrid, 1);
            };

        }

        /// <summary>
        /// Rebuilds the whole view from the server: builds filters, queries, buckets milestones
        /// into type columns, creates one node per set, rebuilds columns and stacked headers,
        /// rebinds the grid and puts the scroll position back. Every editing action in this file
        /// ends by calling it.
        /// </summary>
        public void Refresh()
        {
            // The wait cursor covers the query and the rebuild and is released when the using
            // block ends.
            using (var _ = new WaitCursor())
            {
                // The scroll viewer may not exist yet, in which case the offsets fall back to 0
                // and no scroll is restored.
                var scrollViewer = treeGrid.FindVisualChildren<ScrollViewer>().FirstOrDefault();
                double vOffset = scrollViewer?.VerticalOffset ?? 0;
                // The horizontal scroll is kept only when a row is selected, while the vertical
                // scroll is always restored. Both offsets are read before ItemsSource is cleared,
                // which resets the view.
                double hoffset = treeGrid.SelectedItem != null ? scrollViewer.HorizontalOffset : 0;

                treeGrid.ItemsSource = null;

                // The master filter gives "none" with no job, so every condition added below
                // narrows an already empty result in that case.
                var fwhere = MasterDetailFilter;
                // A FullGuid entry in FolderIDs means no folder restriction. An empty or null list
                // also applies no restriction.
                if ((FolderIDs?.Any() ?? false) && !FolderIDs.Contains(CoreUtils.FullGuid)) fwhere = fwhere.And(x => x.Folder.ID).InList(FolderIDs);
                if (DisciplineID != Guid.Empty) fwhere = fwhere.And(x => x.Discipline.ID).IsEqualTo(DisciplineID);
                if (TypeID != Guid.Empty) fwhere = fwhere.And(x => x.Type.ID).IsEqualTo(TypeID);
                if (CategoryID != Guid.Empty) fwhere = fwhere.And(x => x.Category.ID).IsEqualTo(CategoryID);
                if (AreaID != Guid.Empty) fwhere = fwhere.And(x => x.Area.ID).IsEqualTo(AreaID);
                // A set counts as retired when Retired is not DateTime.MinValue.
                if (!_includeretired) fwhere = fwhere.And(x => x.Retired).IsEqualTo(DateTime.MinValue);

                // The search text is applied only to code and description, not to the tag
                // descriptions shown in the cell.
                if (!string.IsNullOrWhiteSpace(SearchText))
                    fwhere = fwhere.TextSearch(SearchText, x => x.Code, x => x.Description);

                // Batching the set, milestone and type queries into one MultiQuery means one round
                // trip per Refresh.
                MultiQuery query = new MultiQuery();
                // Each column read from Data rows in this file (node building, MoveToFolder,
                // AddChildDocument and the export) is listed here. A new field read from a set row
                // has to be added to this list as well.
                query.Add<JobDocumentSet>(fwhere,
                    Columns.None<JobDocumentSet>()
                        .Add(x => x.ID)
                        .Add(x => x.Parent.ID)
                        .Add(x => x.Code)
                        .Add(x => x.Description)
                        .Add(x => x.Date)
                        .Add(x => x.Size)
                        .Add(x => x.Scale)
                        .Add(x => x.Employee.Name)
                        .Add(x => x.Folder.ID)
                        .Add(x => x.Discipline.Description)
                        .Add(x => x.Category.Description)
                        .Add(x => x.Type.Description)
                        .Add(x => x.Area.Description),
                    new SortOrder<JobDocumentSet>(x => x.Code)
                );

                // Milestones are filtered only by job and folder, not by discipline, type,
                // category, area, retired or search text. _milestones can therefore hold rows for
                // sets that are not in Data.
                var mfwhere = Filter<JobDocumentSetMileStone>.Where(x => x.DocumentSet.Job.ID).IsEqualTo(Master?.ID ?? Guid.Empty);
                if ((FolderIDs?.Any() ?? false) && !FolderIDs.Contains(CoreUtils.FullGuid)) mfwhere = mfwhere.And(x => x.DocumentSet.Folder.ID).InList(FolderIDs);

                // These columns cover what node building, the context menu, CanCreateNewMileStone,
                // DownloadFiles and UploadFiles read from milestone rows. No sort order is given,
                // so rows arrive in whatever order the server returns them.
                query.Add<JobDocumentSetMileStone>(mfwhere,
                    Columns.None<JobDocumentSetMileStone>()
                        .Add(x => x.ID)
                        .Add(x => x.DocumentSet.ID)
                        .Add(x => x.DocumentSet.Code)
                        .Add(x => x.Type.ID)
                        .Add(x => x.Type.Code)
                        .Add(x => x.Status)
                        .Add(x => x.Notes)
                        .Add(x => x.Revision)
                        .Add(x => x.Due)
                        .Add(x => x.Submitted)
                        .Add(x => x.Closed)
                        .Add(x => x.Attachments)
                        .Add(x => x.Kanbans)
                        .Add(x => x.Watermark)
                );

                // Milestone types are only queried while the cache is empty, so types added
                // elsewhere appear only in a new instance of this panel.
                if (_types is null)
                    query.Add<JobDocumentSetMileStoneType>(null,
                        Columns.None<JobDocumentSetMileStoneType>()
                            .Add(x => x.ID)
                            .Add(x => x.Code)
                            .Add(x => x.Description),
                        new SortOrder<JobDocumentSetMileStoneType>(x => x.Sequence)
                    );

                // Runs every query added above in one call. The results are then read by type.
                query.Query();

                // Data and _milestones are replaced before the nodes are built, so the handlers
                // and the new nodes come from the same query.
                Data = query.Get<JobDocumentSet>();
                _milestones = query.Get<JobDocumentSetMileStone>();
                if (_types is null)
                {
                    // _types is loaded once and reused on later refreshes. Its order follows the
                    // Sequence sort, and that order drives the column order, the stacked headers,
                    // the Excel columns and the previous-milestone lookup.
                    _types = query.Get<JobDocumentSetMileStoneType>().ToDictionary<JobDocumentSetMileStoneType, Guid, MileStoneType>(x => x.ID, r => new MileStoneType()
                    {
                        Code = r.Get<JobDocumentSetMileStoneType, string>(c => c.Code),
                        Description = r.Get<JobDocumentSetMileStoneType, string>(c => c.Description),
                        SetMileStones = new Dictionary<Guid, List<CoreRow>>(),
                        Columns = new List<string>()
                    });
                }
                else
                {
                    foreach (var id in _types.Keys)
                    {
                        // The Columns and SetMileStones lists of the cached types are emptied
                        // rather than replaced. MileStoneType is a struct, but these members are
                        // reference lists, so clearing through the dictionary value still works.
                        _types[id].Columns.Clear();
                        _types[id].SetMileStones.Clear();
                    }
                }

                // Groups milestone rows by their set ID. Inside each group the rows stay in query
                // order, which is the order the block numbers below follow.
                var milestonelookup = _milestones.ToLookup<JobDocumentSetMileStone, Guid, MileStone>(x => x.DocumentSet.ID, r => new MileStone
                {
                    TypeID = r.Get<JobDocumentSetMileStone, Guid>(c => c.Type.ID),
                    Row = r
                });
                // Walks every set's milestones. The lookup key is the set ID, which becomes the
                // key inside each type's SetMileStones.
                foreach (var grouping in milestonelookup)
                    foreach (var mileStone in grouping)
                        if (_types.TryGetValue(mileStone.TypeID, out var e))
                        {
                            // The milestone rows are bucketed per type and then per document set.
                            // Rows whose type is not in _types are dropped here and never get a
                            // column.
                            if (!_types[mileStone.TypeID].SetMileStones.ContainsKey(grouping.Key))
                                _types[mileStone.TypeID].SetMileStones[grouping.Key] = new List<CoreRow>();
                            if (_hidesuperceded)
                                _types[mileStone.TypeID].SetMileStones[grouping.Key].Clear();
                            // With "Last Only" on, the list is cleared before each add, so only
                            // the last milestone row returned for that set and type is kept. That
                            // row decides the single column shown for the type.
                            _types[mileStone.TypeID].SetMileStones[grouping.Key].Add(mileStone.Row);
                        }

                // The flat list of every block name across all types, in type order. It is passed
                // to DocumentSetNodes so each node can hold an entry per block.
                List<string> blocks = new List<string>();
                foreach (var id in _types.Keys)
                {
                    // Starting at 1 gives every type at least one column, even when no set has a
                    // milestone of that type. For example, type code "DA" with sets holding 1 and
                    // 3 milestones yields blocks DA_1, DA_2 and DA_3, mapped as "Blocks[DA_1]" and
                    // so on.
                    int blockcount = 1;
                    // The widest set decides the column count for the type. For example, if one
                    // set has 2 "DA" milestones and another has 4, every set gets DA_1 to DA_4.
                    foreach (var setid in _types[id].SetMileStones.Keys)
                    {
                        blockcount = Math.Max(blockcount, _types[id].SetMileStones[setid].Count);
                    }
                    // Column names are built here and block keys later in node building with the
                    // same "{Code}_{n}" pattern. Both must change together, or cells will not line
                    // up with columns.
                    for (int i = 1; i <= blockcount; i++)
                    {
                        string block = $"{_types[id].Code}_{i}";
                        blocks.Add(block);
                        _types[id].Columns.Add($"Blocks[{block}]");
                    }
                }

                // A fresh node collection is created on each Refresh, so nodes from a previous
                // load are never reused.
                _documentsets = new DocumentSetNodes(blocks);
                // One node per set row, in code order. A row whose parent is not in Data still
                // gets its parent ID passed to Add.
                foreach (var setrow in Data.Rows)
                {
                    var setid = setrow.Get<JobDocumentSet, Guid>(x => x.ID, true);
                    // Flat list mode gives every node an empty parent, so all sets sit at the top
                    // level.
                    var parentid = _flatlist ? Guid.Empty : setrow.Get<JobDocumentSet, Guid>(x => x.Parent.ID, true);
                    var set_code = setrow.Get<JobDocumentSet, string>(c => c.Code, true);
                    var set_description = setrow.Get<JobDocumentSet, string>(c => c.Description, true);
                    var tags = new List<string>();

                    tags.Add(setrow.Get<JobDocumentSet, string>(c => c.Discipline.Description, true));
                    tags.Add(setrow.Get<JobDocumentSet, string>(c => c.Type.Description, true));
                    tags.Add(setrow.Get<JobDocumentSet, string>(c => c.Category.Description, true));
                    tags.Add(setrow.Get<JobDocumentSet, string>(c => c.Area.Description, true));
                    // Blank tag values are removed, and a description shared by two categories
                    // appears only once.
                    var set_tags = tags.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();

                    // The node is keyed by the set ID and attached under the parent ID. Guid.Empty
                    // is passed as the parent in flat list mode.
                    var node = _documentsets.Add(setid, parentid);
                    JobDocumentSetDescriptionBlock desc = new JobDocumentSetDescriptionBlock(setid, set_code, set_description, set_tags);
                    // Cells store serialized blocks rather than objects. The cell templates,
                    // tooltips, menus and the export all deserialize them again.
                    node.Description = Serialization.Serialize(desc, false);

                    JobDocumentSetDetailsBlock det = new JobDocumentSetDetailsBlock
                    {
                        ID = setid,
                        Date = setrow.Get<JobDocumentSet, DateTime>(c => c.Date, true),
                        Size = setrow.Get<JobDocumentSet, PaperSize>(c => c.Size, true),
                        Scale = setrow.Get<JobDocumentSet, string>(c => c.Scale, true),
                        Employee = setrow.Get<JobDocumentSet, string>(c => c.Employee.Name, true)
                    };
                    // The details block holds date, paper size, scale and employee, shown in the
                    // details column.
                    node.Details = Serialization.Serialize(det, false);

                    // Types are walked in the same order used to build the columns, so each node's
                    // blocks fill the matching column slots.
                    foreach (var typeid in _types.Keys)
                    {
                        // A set with no milestones of this type gets no block written for it, so
                        // its cells for that type stay unfilled.
                        if (_types[typeid].SetMileStones.TryGetValue(setid, out var milestones))
                        {
                            // The numbering restarts for each set and type, so a set's nth
                            // milestone of a type lands in column "{Code}_n". This matches the
                            // block names built above.
                            int blockcount = 1;

                            // With "Last Only" on, the list holds at most one row, so only
                            // "{Code}_1" is written for that set.
                            foreach (var mileStone in milestones)
                            {
                                var id = mileStone.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true);
                                var revision = mileStone.Get<JobDocumentSetMileStone, string>(c => c.Revision, true);
                                var status = mileStone.Get<JobDocumentSetMileStone, JobDocumentSetMileStoneStatus>(c => c.Status, true);
                                DateTime date;
                                // The date shown depends on status. Closing statuses show Closed,
                                // Submitted shows Submitted, and every other status shows Due.
                                if (status == JobDocumentSetMileStoneStatus.Approved || status == JobDocumentSetMileStoneStatus.Rejected || status == JobDocumentSetMileStoneStatus.Cancelled)
                                    date = mileStone.Get<JobDocumentSetMileStone, DateTime>(c => c.Closed, true);
                                else if (status == JobDocumentSetMileStoneStatus.Submitted)
                                    date = mileStone.Get<JobDocumentSetMileStone, DateTime>(c => c.Submitted, true);
                                else
                                    date = mileStone.Get<JobDocumentSetMileStone, DateTime>(c => c.Due, true);
                                // Notes are stored as an array of lines and joined with newlines
                                // for the block. A null array gives an empty string.
                                var notes = mileStone.Get<JobDocumentSetMileStone, string[]>(c => c.Notes, true);
                                var notes_str = notes != null ? string.Join("\n", notes) : "";
                                var attachments = mileStone.Get<JobDocumentSetMileStone, int>(c => c.Attachments, true);
                                var kanbans = mileStone.Get<JobDocumentSetMileStone, int>(c => c.Kanbans, true);
                                var watermark = mileStone.Get<JobDocumentSetMileStone, string>(c => c.Watermark, true);

                                JobDocumentSetMileStoneBlock detail = new JobDocumentSetMileStoneBlock
                                {
                                    ID = id,
                                    Revision = revision,
                                    Status = status,
                                    Date = date,
                                    Notes = notes_str,
                                    Attachments = attachments,
                                    Kanbans = kanbans,
                                    Watermark = watermark
                                };
                                // Block keys have no "Blocks[...]" wrapper. Column mapping names
                                // add it, and the handlers below strip it again to look up a
                                // block.
                                node.Blocks[$"{_types[typeid].Code}_{blockcount}"] = Serialization.Serialize(detail, false);
                                blockcount += 1;
                            }
                        }
                    }

                }

                // Columns are rebuilt after the nodes because their list comes from the new node
                // collection's block names.
                ConfigureColumns(_documentsets);
                // The stacked header reads the Columns lists filled earlier in this Refresh, so it
                // must come after the block loop.
                ConfigureStackedHeader();

                // Rebinding fires TreeGrid_OnItemsSourceChanged, which collapses row 1 again on
                // the new view.
                treeGrid.ItemsSource = _documentsets.Nodes;

                // The count is taken from _documentsets.Nodes. The singular "Record" is used for
                // both 0 and 1.
                DocumentCount.Content = $"{_documentsets.Nodes.Count} {(_documentsets.Nodes.Count > 1 ? "Records" : "Record")}";

                // Scrolling is restored after rebinding, because clearing ItemsSource reset it.
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToVerticalOffset(vOffset);
                    scrollViewer.ScrollToHorizontalOffset(hoffset);
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds every column: Description at index 0, Details at index 1, then one
        /// template column per block. The context menu treats index 0 and 1 as set columns and
        /// ShowHideDetailsColumn resizes index 1, so this order must not change.
        /// </summary>
        private void ConfigureColumns(DocumentSetNodes documentsets)
        {
            treeGrid.Columns.Clear();

            // SetCellBoundValue hands the template the bound cell value, which here is the
            // serialized block string.
            treeGrid.Columns.Add(new TreeGridTemplateColumn()
            {
                CellTemplate = FindResource("descriptionTemplate") as DataTemplate,
                MappingName = "Description",
                SetCellBoundValue = true,
                MinimumWidth = 250,
                ColumnSizer = TreeColumnSizer.Auto
            });

            // A width of 0 hides the details column while keeping it at index 1. The context menu
            // tests this width to choose its Show or Hide label.
            treeGrid.Columns.Add(new TreeGridTemplateColumn()
            {
                CellTemplate = FindResource("detailsTemplate") as DataTemplate,
                MappingName = "Details",
                SetCellBoundValue = true,
                Width = _settings.DetailsVisible ? 120 : 0
            });

            // Each mapping name "Blocks[Code_n]" is the same string stored in the type's Columns
            // list. Drop and menu handlers rely on this to find the type from a clicked column.
            foreach (var column in documentsets.Columns)
            {
                // Milestone columns get a blank header. The type code appears in the stacked
                // header above them.
                var c = new TreeGridTemplateColumn
                {
                    CellTemplate = FindResource("milestoneTemplate") as DataTemplate,
                    MappingName = $"Blocks[{column}]",
                    SetCellBoundValue = true,
                    HeaderText = " ",
                    Width = 80,
                    ShowToolTip = true
                };
                treeGrid.Columns.Add(c);
            }
        }

        /// <summary>
        /// Rebuilds the two-level header. One group covers Description and Details, and one group
        /// per milestone type spans its block columns.
        /// </summary>
        private void ConfigureStackedHeader()
        {
            stackedHeaderRow.StackedColumns.Clear();
            // The stacked header groups Description and Details under one title, then adds one
            // group per type across that type's block columns.
            stackedHeaderRow.StackedColumns.Add(new StackedColumn()
            {
                ChildColumns = "Description,Details",
                HeaderText = "Document Register"
            });
            // Each type adds one header group, even when it has only the one minimum column.
            foreach (var type in _types.Keys)
            {
                stackedHeaderRow.StackedColumns.Add(new StackedColumn()
                {
                    ChildColumns = string.Join(",", _types[type].Columns),
                    HeaderText = _types[type].Code
                });
            }
        }

        /// <summary>
        /// Runs on every rebind, including the clear to null at the start of Refresh.
        /// </summary>
        private void TreeGrid_OnItemsSourceChanged(object sender, TreeGridItemsSourceChangedEventArgs e)
        {
            // The row height is set to zero again each time the items source changes, so it holds
            // after every Refresh.
            TreeGridHelper.GetTreePanel(treeGrid).RowHeights[1] = 0;
        }

        /// <summary>
        /// Cancelling here means there is no way to collapse a branch in this grid.
        /// </summary>
        private void TreeGrid_OnNodeCollapsing(object? sender, NodeCollapsingEventArgs e)
        {
            // Collapsing is always cancelled, so nodes stay expanded.
            e.Cancel = true;
        }

        /// <summary>
        /// Builds a menu item whose submenu holds a calendar. Picking a date runs the action with
        /// the given milestone rows and the date, then closes the given context menu. It is used
        /// for Submitted and the closing statuses.
        /// </summary>
        public MenuItem CreateCalendar(ContextMenu menu, string text, DateTime startDate, CoreRow[] milestones, Action<CoreRow[], DateTime?> action)
        {
            var outer = new MenuItem();
            var submenu = new MenuItem();
            // SelectedDate starts as null, so the first date picked raises SelectedDatesChanged.
            // The menu is closed after the action runs.
            var calendar = new System.Windows.Controls.Calendar
            {
                DisplayDate = startDate,
                SelectedDate = null
            };
            // The action gets the rows captured when the menu was built, not a fresh selection.
            calendar.SelectedDatesChanged += (o, e) =>
            {
                action?.Invoke(milestones, calendar.SelectedDate);
                menu.IsOpen = false;
            };
            submenu.Header = calendar;
            // The style keeps the calendar's submenu item from being highlighted like a normal
            // menu entry.
            submenu.Style = DynamicGridUtils.Resources["NonHighlightMenuItem"] as Style;
            outer.Header = text;
            outer.Items.Add(submenu);
            outer.IsCheckable = false;
            return outer;
        }

        /// <summary>
        /// Casts each selected item to a node and drops any item that is not a DocumentSetNode.
        /// </summary>
        IEnumerable<DocumentSetNode> GetSelectedNodes()
        {
            return treeGrid.SelectedItems.Select(x => x as DocumentSetNode).NotNull();
        }

        /// <summary>
        /// Converts a point, or the current mouse position over the grid, to a tree panel row and
        /// column index. Drop handlers pass the drag position explicitly.
        /// </summary>
        RowColumnIndex GetMouseRowColumnIndex(Point? mousePos = null)
        {
            var rowcolIndex = TreeGridHelper.GetTreePanel(treeGrid).PointToCellRowColumnIndex(mousePos ?? Mouse.GetPosition(treeGrid));

            return new RowColumnIndex(rowcolIndex.RowIndex, rowcolIndex.ColumnIndex);
        }

        /// <summary>
        /// Used by the context menu. It takes the column under the mouse and reads that column's
        /// block from every selected row, so a multi-row selection acts on several milestones of
        /// one slot at once.
        /// </summary>
        IEnumerable<JobDocumentSetMileStoneBlock> GetSelectedBlocks(Point? mousePos = null)
        {
            var index = GetMouseRowColumnIndex(mousePos);

            if (index.IsEmpty)
                return Enumerable.Empty<JobDocumentSetMileStoneBlock>();

            var node = TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, index.RowIndex);

            var mappingName = treeGrid.Columns[index.ColumnIndex].MappingName;
            // For example, "Blocks[DA_2]" becomes "DA_2".
            var blockkey = mappingName.Replace("Blocks[", "").Replace("]", "");
            // Blocks are taken from every selected row at the hovered column, not only from the
            // hovered row. Empty cells are skipped.
            return CoreUtils.NotNull(treeGrid.SelectedItems.Select(x =>
            {
                var n = x as DocumentSetNode;
                return n?.Blocks[blockkey];
            }).Where(x => !x.IsNullOrWhiteSpace()).Select(x => Serialization.Deserialize<JobDocumentSetMileStoneBlock>(x, false)));
        }

        /// <summary>
        /// Returns the node on the row under the point, or null when the point is off the cells or
        /// the row item is not a node.
        /// </summary>
        DocumentSetNode? GetHoveredSet(Point? mousePos = null)
        {
            var index = GetMouseRowColumnIndex(mousePos);

            if (index.IsEmpty)
                return null;

            return TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, index.RowIndex).Item as DocumentSetNode;
        }

        /// <summary>
        /// Unlike GetSelectedBlocks, this reads only the hovered row. It returns null when the cell
        /// has no milestone.
        /// </summary>
        JobDocumentSetMileStoneBlock? GetHoveredBlock(Point? mousePos = null)
        {
            var index = GetMouseRowColumnIndex(mousePos);

            if (index.IsEmpty)
                return null;

            string mappingname = treeGrid.Columns[index.ColumnIndex].MappingName.Replace("Blocks[", "").Replace("]", "");
            if (TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, index.RowIndex).Item is DocumentSetNode set)
            {
                var blockjson = set.Blocks[mappingname];
                if (blockjson.IsNullOrWhiteSpace())
                    return null;
                return Serialization.Deserialize<JobDocumentSetMileStoneBlock>(blockjson, false);
            }
            return null;
        }

        /// <summary>
        /// Returns true for an empty set list and for a type ID with no matching rows. For example,
        /// if set S has a "DA" milestone that is Rejected with a Closed date, a new DA is allowed.
        /// If the same set has a DA that is Submitted with no Closed date, the answer is false.
        /// </summary>
        bool CanCreateNewMileStone(Guid typeID, Guid[] setIDs)
        {
            foreach (var setID in setIDs)
            {
                // A new milestone of this type is refused while any chosen set has one that is
                // still open (no Closed date) or Approved. Rejected or cancelled milestones with a
                // Closed date allow a new one.
                if (_milestones.Rows.Any(r => Equals(r.Get<JobDocumentSetMileStone, Guid>(c => c.DocumentSet.ID, true), setID)
                                              && Equals(r.Get<JobDocumentSetMileStone, Guid>(c => c.Type.ID, true), typeID)
                                              && (r.Get<JobDocumentSetMileStone, DateTime>(c=>c.Closed, true).IsEmpty() || r.Get<JobDocumentSetMileStone, JobDocumentSetMileStoneStatus>(c=>c.Status, true) == JobDocumentSetMileStoneStatus.Approved)
                   )) return false;
            }
            return true;
        }

        /// <summary>
        /// Handles files dropped on the grid. The target cell decides whether the files join an
        /// existing milestone or start a new one.
        /// </summary>
        private void Grid_Drop(object sender, DragEventArgs e)
        {
            // Dropping files on an existing milestone cell uploads them to that milestone.
            // Dropping on an empty cell tries to create a new milestone.
            var block = GetHoveredBlock(e.GetPosition(treeGrid));
            if (block != null)
            {
                // The block only carries the milestone ID, so the full row is looked up in the
                // cached table. A block that is no longer in the cache ends the drop quietly.
                var milestone = _milestones.Rows.FirstOrDefault(r => r.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true) == block.ID);
                if (milestone == null)
                    return;
                // HandleFileDrop gives null when the dropped data holds nothing it can use, and
                // the drop then does nothing.
                var selectedfiles = DocumentUtils.HandleFileDrop(e.Data);
                if (selectedfiles == null)
                    return;

                // A single row is passed, so UploadFiles skips set-code matching and links every
                // file to this milestone.
                UploadFiles(new CoreRow[] { milestone }, selectedfiles);
            }
            else
            {
                // The empty-cell branch needs both the column, for the type, and the row, for the
                // set.
                var index = GetMouseRowColumnIndex(e.GetPosition(treeGrid));
                if (index.IsEmpty)
                    return;
                var mappingname = treeGrid.Columns[index.ColumnIndex].MappingName;
                // When the column is not a milestone column, FirstOrDefault returns the default
                // pair, so typeID is Guid.Empty.
                Guid typeID = _types.FirstOrDefault(x => x.Value.Columns.Contains(mappingname)).Key;
                Guid setid = GetHoveredSet(e.GetPosition(treeGrid))?.ID ?? Guid.Empty;
                if (setid == Guid.Empty)
                    return;
                if (CanCreateNewMileStone(typeID, new[] { setid }))
                {
                    var selectedfiles = DocumentUtils.HandleFileDrop(e.Data);
                    if (selectedfiles == null)
                        return;

                    // Files are converted before the editor opens. Documents and links are saved
                    // only when the editor returns true.
                    var documents = selectedfiles.Select(x => CreateDocument(x.Item1, x.Item2)).ToList();
                    // The new milestone starts NotStarted and due today, and its set and type come
                    // from the drop cell. The user can change them in the editor.
                    var milestone = new JobDocumentSetMileStone
                    {
                        DocumentSet = {ID = setid},
                        Type = {ID = typeID},
                        Status = JobDocumentSetMileStoneStatus.NotStarted,
                        Due = DateTime.Today
                    };
                    if (new JobDocumentSetMileStoneGrid().EditItems(new[] { milestone }))
                    {
                        Client.Save(documents, "Uploaded by user.");
                        // The links use milestone.ID as it stands after the editor has saved the
                        // milestone.
                        Client.Save(documents.Select(doc => new JobDocumentSetMileStoneFile
                        {
                            Document = {ID = doc.ID},
                            Entity = {ID = milestone.ID}
                        }), "Uploaded by user.");
                        // Refresh runs only when the editor saved, so a cancelled edit leaves the
                        // converted documents unsaved.
                        Refresh();
                    }
                }
                else
                {
                    MessageWindow.ShowMessage("Cannot create a new milestone here.", "Error", MessageWindow.WarningImage);
                }
            }

        }

        /// <summary>
        /// Builds MileStoneMenu afresh on every open, based on the clicked column and the current
        /// selection.
        /// </summary>
        private void TreeGrid_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Without a selection the menu is suppressed entirely.
            if (treeGrid.SelectedItem is null)
            {
                e.Handled = true;
                return;
            }
            // Items from the previous opening are removed first.
            MileStoneMenu.Items.Clear();

            var index = GetMouseRowColumnIndex();

            if (index.IsEmpty)
                return;

            var node = TreeGridIndexResolver.GetNodeAtRowIndex(treeGrid, index.RowIndex);

            // Columns 0 and 1 are Description and Details, so they get the set-level menu.
            if (index.ColumnIndex < 2)
            {
                // The set actions work on every selected node, not only the one under the mouse.
                var nodes = GetSelectedNodes().ToArray();
                var ids = nodes.Select(x => x.ID).ToArray();

                MileStoneMenu.AddItem("Edit Document Set", null, ids, EditDocumentSets);

                // Adding a child needs a single parent, so the item appears only for a one-node
                // selection.
                if (nodes.Length == 1)
                {
                    MileStoneMenu.AddSeparator();
                    MileStoneMenu.AddItem("Add Child", null, nodes.First(), AddChildDocument);
                }

                var movefolder = new MenuItem
                {
                    Header = "Move To Folder"
                };
                // PopulateFolders returns false when the job has no folders, and the move item is
                // then left out.
                if (PopulateFolders(movefolder, nodes))
                {
                    MileStoneMenu.AddSeparator();
                    MileStoneMenu.Items.Add(movefolder);
                }

                MileStoneMenu.AddSeparator();

                // The label follows the current width of column 1, which ShowHideDetailsColumn
                // changes directly.
                MileStoneMenu.AddItem(treeGrid.Columns[1].Width > 0 ? "Hide Detail Column" : "Show Detail Column", null, ShowHideDetailsColumn);

                return;
            }

            // Milestone columns only from here on. The type is found by matching the column's
            // mapping name against each type's Columns list.
            string mappingname = treeGrid.Columns[index.ColumnIndex].MappingName;

            Guid typeID = _types.FirstOrDefault(x => x.Value.Columns.Contains(mappingname)).Key;

            // The new-milestone check runs over every selected set, while the milestone actions
            // use only the blocks found in the clicked column.
            var setIDs = GetSelectedNodes().Select(x => x.ID).ToArray();
            var milestoneIDs = GetSelectedBlocks().Select(x => x.ID).ToArray();
            // Only rows present in the cached table take part, so blocks shown from a stale view
            // that are no longer cached are left out.
            var milestoneRows = _milestones.Rows.Where(r => (CoreUtils.Contains(milestoneIDs, r.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true)))).ToArray();

            // CanCreateNewMileStone checks every selected set, so one set with an open milestone
            // hides this item for all of them.
            if (CanCreateNewMileStone(typeID, setIDs))
            {
                MileStoneMenu.AddItem("New Milestone", null, () => CreateMileStone(setIDs, typeID, DateTime.Today));
            }

            if (milestoneRows.Any())
            {
                var changestatus = MileStoneMenu.AddItem("Change Status", null, null);
                // Every enum value is visited. Values not named in the switch get no menu item.
                foreach (JobDocumentSetMileStoneStatus newstatus in Enum.GetValues(typeof(JobDocumentSetMileStoneStatus)))
                {
                    switch (newstatus)
                    {
                        case JobDocumentSetMileStoneStatus.NotStarted:
                        case JobDocumentSetMileStoneStatus.InProgress:
                        case JobDocumentSetMileStoneStatus.OnHold:
                        case JobDocumentSetMileStoneStatus.InfoRequired:
                            // These statuses pass DateTime.MinValue for both dates, which blanks
                            // Submitted and Closed on the saved rows.
                            changestatus.AddItem(newstatus.ToString().SplitCamelCase(), null, () => ChangeMileStoneStatus(milestoneRows, newstatus, DateTime.MinValue, DateTime.MinValue));
                            break;
                        case JobDocumentSetMileStoneStatus.Submitted:
                            // Submitted writes the picked date and blanks Closed.
                            changestatus.Items.Add(CreateCalendar(MileStoneMenu, newstatus.ToString().SplitCamelCase(), DateTime.Today, milestoneRows, (r, t) => ChangeMileStoneStatus(milestoneRows, newstatus, t, DateTime.MinValue)));
                            break;
                        case JobDocumentSetMileStoneStatus.Approved:
                        case JobDocumentSetMileStoneStatus.Cancelled:
                        case JobDocumentSetMileStoneStatus.Rejected:
                            // Closing statuses pass null for the submitted date, so Submitted is
                            // kept. Closed takes the picked date.
                            changestatus.Items.Add(CreateCalendar(MileStoneMenu, newstatus.ToString().SplitCamelCase(), DateTime.Today, milestoneRows, (r, t) => ChangeMileStoneStatus(milestoneRows, newstatus, null, t)));
                            break;
                    }
                }

                // EditMileStones reloads the selected milestones in full before opening the
                // editor.
                MileStoneMenu.AddItem("Edit Milestone", null, milestoneRows, EditMileStones);

                // Splitting works on one set and one milestone, so both counts must be exactly 1.
                if (setIDs.Length == 1 && milestoneRows.Length == 1)
                {
                    // A split is offered only for a single milestone with more than one
                    // attachment.
                    if (milestoneRows[0].Get<JobDocumentSetMileStone, int>(x => x.Attachments, true) > 1)
                        MileStoneMenu.AddItem("Split MileStone", null, () => SplitMileStone(setIDs[0], milestoneRows[0]));
                }

                if (milestoneRows.Any())
                {
                    MileStoneMenu.AddSeparator();
                    // With several milestones selected the upload routes files by set code, hence
                    // the different label.
                    MileStoneMenu.AddItem((milestoneRows.Length > 1 ? "Upload and Match File Names" : "Upload Files"), null, milestoneRows, UploadFiles);
                    var download = MileStoneMenu.AddItem("Download Files", null, null);
                    // The empty placeholder makes the submenu openable. The real file items are
                    // queried each time it opens.
                    download.Items.Add(new MenuItem());
                    // SubmenuOpened runs on each opening, so the list of files is always fresh
                    // from the server.
                    download.SubmenuOpened += (o, e) =>
                    {
                        download.Items.Clear();
                        // File links for all selected milestones are listed together, sorted by
                        // file name.
                        var table = new Client<JobDocumentSetMileStoneFile>().Query(
                            Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.ID).InList(milestoneIDs),
                            Columns.None<JobDocumentSetMileStoneFile>()
                                .Add(x => x.ID)
                                .Add(x => x.Document.FileName)
                                .Add(x => x.Document.ID),
                            new SortOrder<JobDocumentSetMileStoneFile>(x => x.Document.FileName)
                        );
                        if (table.Rows.Any())
                        {
                            foreach (var row in table.Rows)
                            {
                                // A single file download uses the first selected milestone row to
                                // build the file name suffix.
                                download.AddItem(row.Get<JobDocumentSetMileStoneFile, string>(x => x.Document.FileName, true), null, () => DownloadFiles(new[] { milestoneRows[0] }, row.Get<JobDocumentSetMileStoneFile, Guid>(x => x.Document.ID, true)));
                            }

                            // "Download All" appears only when more than one file is listed.
                            if (download.Items.Count > 1)
                            {
                                download.AddSeparator();
                                download.AddItem("Download All", null, () => DownloadFiles(milestoneRows, Guid.Empty));
                            }
                        }
                        else
                        {
                            // The final false appears to add the item disabled, so it only reports
                            // that no files exist.
                            download.AddItem("No Files to download", null, null, false);
                        }
                    };
                }

                MileStoneMenu.AddSeparator();
                // Exports every file of the selected milestones into one zip archive.
                MileStoneMenu.AddItem("Export Files", null, milestoneRows, ExportFiles);

                // Forms are offered only when exactly one milestone block is selected.
                if (milestoneIDs.Length == 1)
                {
                    MileStoneMenu.AddSeparatorIfNeeded();
                    // The loader callback fetches the milestone from the server when the form menu
                    // needs it, rather than using the cached row.
                    DynamicGridUtils.PopulateFormMenu<JobDocumentSetMileStoneForm, JobDocumentSetMileStone, JobDocumentSetMileStoneLink>(
                        MileStoneMenu.AddItem("Forms", Lucide.clipboard_list, null),
                        milestoneIDs[0],
                        () => new Client<JobDocumentSetMileStone>().Load(Filter<JobDocumentSetMileStone>.Where(x => x.ID).IsEqualTo(milestoneIDs[0])).First(),
                        true,
                        editor =>
                        {
                            // The Attach button is added to the form editor only for users allowed
                            // to print reports.
                            if (Security.IsAllowed<CanPrintReports>())
                            {
                                editor.CustomButtons.Add(new DynamicFormEditButton("Attach", (window, button) => AttachForm(window, button)));
                            }
                        });
                }

                MileStoneMenu.AddSeparator();
                MileStoneMenu.AddItem("Delete MileStone", null, milestoneRows, DeleteMileStone);
            }

            if (MileStoneMenu.Items.Count == 0)
                e.Handled = true;
        }

        /// <summary>
        /// Called from the form editor's Attach button. It renders a report of the open form to PDF
        /// and links that PDF to the milestone, asking which report to use when there is more than
        /// one.
        /// </summary>
        private void AttachForm(DynamicFormEditWindow window, DynamicFormEditButton button)
        {
            var dataModel = window.DataModel;
            if (dataModel is null) return;

            var menu = new ContextMenu();
            // The report data is limited to this form instance by ID and tied to the form's
            // definition ID.
            var reportdata =
                new DigitalFormReportDataModel<JobDocumentSetMileStoneForm>(Filter<JobDocumentSetMileStoneForm>.Where(x => x.ID).IsEqualTo(dataModel.Instance.ID), dataModel.Instance.Form.ID);
            // The report data uses the values currently in the form window, which may not have
            // been saved yet.
            reportdata.AddFormData(dataModel.Instance.ID, window.SaveValues().ToLoadStorage());

            // Reports are looked up by the form definition ID as a string, and hidden reports are
            // dropped.
            var reports = ReportUtils.LoadReports(dataModel.Instance.Form.ID.ToString(), reportdata)
                .Where(x => x.Visible)
                .ToList();

            if (reports.Count == 1)
            {
                // A single visible report is attached without a menu. With none, a disabled "No
                // reports" item is shown.
                AttachReport((reports[0], reportdata, dataModel));
            }
            else if (reports.Count > 1)
            {
                foreach (var report in reports)
                {
                    // Each item carries the report, the report data and the window's data model as
                    // one tuple for AttachReport.
                    menu.AddItem(report.Name, null, (report, reportdata, dataModel), AttachReport);
                }
            }

            if (menu.Items.Count == 0)
            {
                menu.AddItem("No reports", null, null, false);
            }

            // The menu is opened directly, not through a placement target.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Renders the chosen report to PDF inside a modal progress, saves it as a new Document and
        /// links it to the milestone behind the form.
        /// </summary>
        private void AttachReport((ReportTemplate, DigitalFormReportDataModel<JobDocumentSetMileStoneForm>, IDigitalFormDataModel) arg)
        {
            Progress.ShowModal("Please wait", progress =>
            {
                var (report, reportdata, dataModel) = arg;
                var render = ReportUtils.ReportToPDF(report, reportdata, true);

                // The file name carries a timestamp down to milliseconds, using the 12-hour "hh"
                // field.
                var doc = new Document()
                {
                    Data = render,
                    FileName = $"Digital Form - {report.Name} - {DateTime.Now:yyyy-MM-dd hh-mm-ss.fff}.pdf",
                    CRC = render.CalculateCRC(),
                    TimeStamp = System.DateTime.Now
                };
                // The document is saved first, so its ID is set when the link below is built.
                Client.Save(doc, "Generated from form report " + report.Name);
                Client.Save(new JobDocumentSetMileStoneFile
                {
                    Document = {ID = doc.ID},
                    Entity = {ID = dataModel.Entity.ID}
                }, "Attached from form.");
            });
            // Refresh runs after the modal progress has finished, so the new attachment count is
            // shown.
            Refresh();
        }

        /// <summary>
        /// Asks for a zip path, then in a modal progress reads the file links of the given
        /// milestones, fetches each document's bytes and writes them into the archive under one
        /// folder per set code.
        /// </summary>
        private void ExportFiles(CoreRow[] milestones)
        {
            var sfd = new WpfForm.SaveFileDialog
            {
                Filter = "Compressed Files (*.zip)|*.zip",
                AddExtension = true
            };
            // Cancelling the save dialog ends the export before any query runs.
            if (sfd.ShowDialog() != WpfForm.DialogResult.OK)
                return;

            Progress.ShowModal("Exporting Files", progress =>
            {
                progress.Report("Getting File Links");
                var milestoneids = milestones.Select(r => r.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true)).ToArray();

                // The link query brings the set code, type code, revision and status needed to
                // build each entry name, but no file bytes.
                var files = new Client<JobDocumentSetMileStoneFile>().Query(
                    Filter<JobDocumentSetMileStoneFile>.Where(c => c.Entity.ID)
                        .InList(milestoneids),
                    Columns.None<JobDocumentSetMileStoneFile>()
                        .Add(x => x.Entity.ID)
                        .Add(x => x.Entity.DocumentSet.Code)
                        .Add(x => x.Entity.Type.Code)
                        .Add(x => x.Entity.Revision)
                        .Add(x => x.Entity.Status)
                        .Add(x => x.Document.ID)
                        .Add(x => x.Document.FileName)
                );

                // The archive is built in memory and only written to disk by Save at the end.
                var archive = new ZipArchive();

                var processed = 0;
                foreach (var file in files.Rows)
                {
                    processed += 1;
                    var setcode = file.Get<JobDocumentSetMileStoneFile, string>(c => c.Entity.DocumentSet.Code, true);
                    string filename = Path.GetFileNameWithoutExtension(file.Get<JobDocumentSetMileStoneFile, string>(c => c.Document.FileName, true));
                    string extension = Path.GetExtension(file.Get<JobDocumentSetMileStoneFile, string>(c => c.Document.FileName, true));
                    string mstype = (file.Get<JobDocumentSetMileStoneFile, string>(c => c.Entity.Type.Code, true) + " " + file.Get<JobDocumentSetMileStoneFile, string>(c => c.Entity.Revision, true)).Trim();
                    string mstat = file.Get<JobDocumentSetMileStoneFile, JobDocumentSetMileStoneStatus>(c => c.Entity.Status, true).ToString();
                    // For example, set "A100", file "plan.pdf", type "DA", revision "B" and status
                    // Approved give "A100/plan DA B (Approved).pdf". The folder part groups the
                    // zip by set, and Trim drops the trailing space when there is no revision.
                    filename = $"{setcode}/{filename} {mstype} ({mstat}){extension}";

                    progress.Report($"Processing {processed} of {files.Rows.Count} files");
                    var id = file.Get<JobDocumentSetMileStoneFile, Guid>(c => c.Document.ID, true);
                    // Each document is fetched in its own query, so only one file's bytes are held
                    // per request.
                    var data = new Client<Document>().Query(
                        Filter<Document>.Where(x => x.ID).IsEqualTo(id),
                        Columns.None<Document>()
                            .Add(x => x.ID)
                            .Add(x => x.Data)
                    ).Rows.Select(r => r.Get<Document, byte[]>(c => c.Data, true)).FirstOrDefault();
                    // Documents that come back without data are left out of the archive.
                    if (data != null)
                    {
                        // Each entry wraps the fetched bytes in a memory stream. Two links
                        // producing the same name are both added under that name.
                        var item = new ZipArchiveItem(archive, filename, new MemoryStream(data), true, FileAttributes.Normal);
                        archive.AddItem(item);
                    }
                }

                progress.Report("Closing archive");
                // The archive is written to the chosen path and then closed.
                archive.Save(sfd.FileName);
                archive.Close();

            });
            // The message shows once the modal progress has returned, even when no file had data.
            System.Windows.MessageBox.Show("All Done!");
        }

        /// <summary>
        /// Flips the details column between 120 and 0 wide, saves the choice for the user and
        /// applies it directly to column 1 without a Refresh.
        /// </summary>
        private void ShowHideDetailsColumn()
        {
            _settings.DetailsVisible = !_settings.DetailsVisible;
            new UserConfiguration<JobDocumentSetTreeSettings>().Save(_settings);
            treeGrid.Columns[1].Width = _settings.DetailsVisible ? 120 : 0;
        }

        /// <summary>
        /// Fills the menu with the job's folder tree, one nested item per folder. It returns false,
        /// adding nothing, when the job has no folders.
        /// </summary>
        private bool PopulateFolders(MenuItem menu, IEnumerable<DocumentSetNode> documents)
        {
            var folders = new Client<JobDocumentSetFolder>().Query(
                Filter<JobDocumentSetFolder>.Where(x => x.Job.ID).IsEqualTo(Master?.ID ?? Guid.Empty),
                Columns.None<JobDocumentSetFolder>()
                    .Add(x => x.ID)
                    .Add(x => x.Parent.ID)
                    .Add(x => x.Name)
            );
            if (!folders.Rows.Any())
                return false;

            // Guid.Empty is the root, so folders with an empty parent become the top-level nodes.
            CoreTreeNodes<Guid> nodes = new CoreTreeNodes<Guid>(Guid.Empty);
            nodes.Load<JobDocumentSetFolder>(folders, x => x.ID, x => x.Parent.ID);

            foreach (var node in nodes.Nodes)
                DoPopulateFolder(menu, node, documents);
            return true;
        }

        /// <summary>
        /// Recursion mirrors the folder tree. Every folder item can be clicked as a move target and
        /// also holds its children's items.
        /// </summary>
        private void DoPopulateFolder(MenuItem header, CoreTreeNode<Guid> folder, IEnumerable<DocumentSetNode> documents)
        {
            var item = header.AddItem(folder.Row.Get<JobDocumentSetFolder, string>(x => x.Name, true), null, () => MoveToFolder(documents, folder));
            foreach (var child in folder.Children)
                DoPopulateFolder(item, child, documents);
        }

        /// <summary>
        /// Saves a new folder for each listed set whose folder differs from the target, then
        /// refreshes. When no set needs a change, nothing is saved and a message says so.
        /// </summary>
        private void MoveToFolder(IEnumerable<DocumentSetNode> documents, CoreTreeNode<Guid> folder)
        {
            using (new WaitCursor())
            {
                List<JobDocumentSet> updates = new List<JobDocumentSet>();
                foreach (var document in documents)
                {
                    // Only sets whose folder actually changes are saved. A set not found in Data
                    // is compared as if it had an empty folder.
                    var oldfolderid = Data.Rows.FirstOrDefault(r => r.Get<JobDocumentSet, Guid>(c => c.ID, true) == document.ID)?.Get<JobDocumentSet, Guid>(c => c.Folder.ID, true) ?? Guid.Empty;
                    if (oldfolderid != folder.ID)
                    {
                        JobDocumentSet doc = new JobDocumentSet
                        {
                            ID = document.ID
                        };
                        // CommitChanges comes before the Folder and Parent assignments, so those
                        // two are recorded as the changes to save for this bare object.
                        doc.CommitChanges();
                        doc.Folder.ID = folder.ID;
                        // A moved set loses its parent and becomes top-level in the target folder.
                        doc.Parent.ID = Guid.Empty;
                        updates.Add(doc);
                    }
                }

                if (updates.Any())
                {
                    // All changed sets are saved in one call, with the folder name in the audit
                    // text.
                    new Client<JobDocumentSet>().Save(updates, "Moved to Folder: " + folder.Row.Get<JobDocumentSetFolder, string>(x => x.Name, true));
                }
                else
                    System.Windows.MessageBox.Show("Nothing to Do!");
            }

            // Refresh runs even when nothing was saved.
            Refresh();
        }

        /// <summary>
        /// After a confirmation, copies the set as a new child set, copies the milestone onto that
        /// copy, and moves the file links the user picks onto the copied milestone.
        /// </summary>
        private void SplitMileStone(Guid setid, CoreRow milestone)
        {
            if (!MessageWindow.ShowYesNo("Are you sure you wish to split this Document Set?", "Confirm Split"))
                return;

            var milestoneid = milestone.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true);
            // The dialog lists only the file links of this milestone, with multi-select on.
            var dialog = new MultiSelectDialog<JobDocumentSetMileStoneFile>(
                Filter<JobDocumentSetMileStoneFile>.Where(c => c.Entity.ID).IsEqualTo(milestoneid),
                null,
                true);
            if (dialog.ShowDialog())
            {
                var files = dialog.Items();
                Progress.ShowModal("Splitting Document Set", progress =>
                {
                    // The set is loaded in full, so the copy carries every field of the original.
                    var docset = new Client<JobDocumentSet>().Query(
                        Filter<JobDocumentSet>.Where(x => x.ID).IsEqualTo(setid), null
                    ).Rows.FirstOrDefault()?.ToObject<JobDocumentSet>();

                    if (docset != null)
                    {
                        // Clearing the ID makes the loaded set save as a new record. The new
                        // record becomes a child of the original and gets "(COPY)" added to its
                        // code.
                        docset.ID = Guid.Empty;
                        docset.CommitChanges();
                        docset.Parent.ID = setid;
                        docset.Code = $"{docset.Code} (COPY)";
                        // The saved copy's ID is used below as the new milestone's set.
                        new Client<JobDocumentSet>().Save(docset, "Created by Splitting MileStone");

                        progress.Report("Creating Milestone");
                        // The milestone is also loaded in full and saved as a new record by
                        // clearing its ID.
                        var jobdocsetmileStone = new Client<JobDocumentSetMileStone>().Query(
                            Filter<JobDocumentSetMileStone>.Where(c => c.ID).IsEqualTo(milestoneid), null
                        ).Rows.FirstOrDefault()?.ToObject<JobDocumentSetMileStone>();
                        if (jobdocsetmileStone != null)
                        {
                            jobdocsetmileStone.ID = Guid.Empty;
                            docset.CommitChanges();
                            jobdocsetmileStone.DocumentSet.ID = docset.ID;
                            new Client<JobDocumentSetMileStone>().Save(jobdocsetmileStone, "Created By Splitting MileStone");

                            progress.Report("Moving Files");
                            // The selected link objects are changed in memory and then saved
                            // together.
                            foreach (var file in files)
                            {
                                // Only the file links picked in the dialog are moved to the new
                                // milestone. The rest stay on the original.
                                file.Entity.ID = jobdocsetmileStone.ID;
                            }
                            new Client<JobDocumentSetMileStoneFile>().Save(files, "Moved when Splitting MileStone");
                        }
                    }

                });

                // Refresh runs only when the file dialog was confirmed, whether or not the copy
                // found the set.
                Refresh();
            }
        }

        /// <summary>
        /// Opens the set editor for a new set whose parent is the given node, in the same job and
        /// the same folder as that parent. It refreshes only if the editor saved.
        /// </summary>
        private void AddChildDocument(DocumentSetNode? node)
        {
            if (node is null) return;

            // The parent's folder comes from the cached Data. A parent not found there gives
            // Guid.Empty.
            Guid folder = Data.Rows.FirstOrDefault(r => r.Get<JobDocumentSet, Guid>(c => c.ID, true) == node.ID)?.Get<JobDocumentSet, Guid>(c => c.Folder.ID, true) ?? Guid.Empty;

            JobDocumentSet newdoc = new JobDocumentSet();
            newdoc.Parent.ID = node.ID;
            newdoc.Job.ID = Master?.ID ?? Guid.Empty;
            // Synchronise is given the Master job, or a blank job when there is none.
            newdoc.Job.Synchronise(Master ?? new Job());
            newdoc.Folder.ID = folder;

            if (new DynamicDataGrid<JobDocumentSet>().EditItems(new[] { newdoc }))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Asks for a folder and writes documents into it, naming each file after its milestone.
        /// Passing Guid.Empty downloads all files of each row, while another ID downloads that
        /// document only. The folder is opened in the shell afterwards.
        /// </summary>
        private void DownloadFiles(CoreRow[] rows, Guid id)
        {
            var dlg = new WpfForm.FolderBrowserDialog();
            if (dlg.ShowDialog() == WpfForm.DialogResult.OK)
            {
                Progress.ShowModal("Downloading Files", progress =>
                {
                    foreach (var row in rows)
                    {
                        var status = row.Get<JobDocumentSetMileStone, JobDocumentSetMileStoneStatus>(c => c.Status, true);
                        var type = row.Get<JobDocumentSetMileStone, string>(c => c.Type.Code, true);
                        var revision = row.Get<JobDocumentSetMileStone, string>(c => c.Revision, true);

                        // For example, type "DA", revision "B" and status InProgress give " - DA -
                        // Rev B (In Progress)". A blank revision drops the " - Rev" part.
                        var postfix =
                            $" - {type}{(string.IsNullOrWhiteSpace(revision) ? "" : " - Rev " + revision)} ({status.ToString().SplitCamelCase()})";

                        // Guid.Empty means every file linked to the row's milestone. Any other ID
                        // downloads just that document.
                        var filter = id == Guid.Empty
                            ? Filter<Document>.Where(x => x.ID)
                                .InQuery(
                                    Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.ID).IsEqualTo(row.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true)),
                                    c => c.Document.ID)
                            : Filter<Document>.Where(x => x.ID).IsEqualTo(id);

                        // Columns are null here, so the full document, including its bytes, is
                        // loaded for each match.
                        foreach (var docrow in new Client<Document>().Query(
                                     filter,
                                     null
                                 ).Rows)
                        {
                            var filename = docrow.Get<Document, string>(c => c.FileName, true);
                            var extension = Path.GetExtension(filename);
                            var name = Path.GetFileNameWithoutExtension(filename);
                            // For example, "plan.pdf" with type "DA", revision "B" and status
                            // InProgress becomes "plan - DA - Rev B (In Progress).pdf" in the
                            // chosen folder.
                            filename = $"{name}{postfix}{extension}";
                            filename = Path.Combine(dlg.SelectedPath, filename);

                            var data = docrow.Get<Document, byte[]>(c => c.Data, true);
                            // An existing file of the same name in the chosen folder is
                            // overwritten.
                            System.IO.File.WriteAllBytes(filename, data);
                        }
                    }
                });
                // The folder opens even if the progress wrote no files.
                Process.Start(new ProcessStartInfo(dlg.SelectedPath) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Shows a multi-select dialog restricted to PDF files. It returns true with the chosen
        /// paths, or false with null when the dialog is cancelled or nothing is picked.
        /// </summary>
        private bool SelectFiles(out string[] files)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Multiselect = true
            };

            if (dlg.ShowDialog() == true)
                if (dlg.FileNames.Length > 0)
                {
                    files = dlg.FileNames.ToArray();
                    return true;
                }

            files = null;
            return false;
        }

        /// <summary>
        /// Turns a path, and optionally an open stream, into an unsaved Document. Non-PDF input is
        /// rendered to PDF, while PDF input is read as is. Stream input is used when it is present,
        /// as with dropped content.
        /// </summary>
        private Document CreateDocument(string file, Stream? stream)
        {
            // Stored file names are lowercased. Non-PDF files are rendered to PDF and renamed with
            // a .pdf extension.
            var filename = Path.GetFileName(file).ToLower();
            Document doc;
            if (Path.GetExtension(filename) != ".pdf")
            {
                filename = Path.ChangeExtension(filename, ".pdf");
                if (stream == null)
                {
                    // With no stream, the file is rendered from disk and stamped with the file's
                    // last write time.
                    var data = DataEntryReGroupWindow.RenderToPDF(file).SaveToBytes();
                    doc =
                        new Document
                        {
                            Data = data,
                            FileName = filename,
                            CRC = data.CalculateCRC(),
                            TimeStamp = new FileInfo(file).LastWriteTime
                        };
                }
                else
                {
                    var data = DataEntryReGroupWindow.RenderToPDF(file, stream).SaveToBytes();
                    // Rendered stream input has no file on disk to read a date from, so it is
                    // stamped with the current time.
                    doc = new Document
                    {
                        Data = data,
                        FileName = filename,
                        CRC = data.CalculateCRC(),
                        TimeStamp = DateTime.Now
                    };
                }
            }
            else
            {

                if (stream == null)
                {
                    // Document.FromFile reads the PDF from disk, and its name is then replaced
                    // with the lowercased one.
                    doc = Document.FromFile(file);
                    doc.FileName = filename;
                }
                else
                {
                    byte[] data;
                    using (var ms = new MemoryStream())
                    {
                        // The stream's remaining bytes are copied into memory to form the document
                        // data.
                        stream.CopyTo(ms);
                        data = ms.ToArray();
                    }
                    doc = new Document
                    {
                        Data = data,
                        FileName = filename,
                        CRC = data.CalculateCRC(),
                        TimeStamp = new FileInfo(file).LastWriteTime
                    };
                }
            }

            return doc;
        }

        /// <summary>
        /// Uploads files to one or more milestones. With several rows each file goes to the
        /// milestone whose set code starts its name, and with one row every file goes to that
        /// milestone. Existing names can be replaced in place or skipped, documents are saved
        /// before links, and the view is refreshed.
        /// </summary>
        private void UploadFiles(CoreRow[] rows, IEnumerable<Tuple<string, Stream>>? fileStreams)
        {
            // The file list is materialised once, because it is enumerated several times below.
            var files = fileStreams.AsArray();
            // With several milestones, files are routed by set code. Each selected milestone must
            // have a distinct set code, because the dictionary constructor throws on a repeated
            // key.
            var setlookups = rows.Length > 1 ? new Dictionary<string, Guid>(rows.Select(r => new KeyValuePair<string, Guid>(r.Get<JobDocumentSetMileStone, string>(c => c.DocumentSet.Code, true), r.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true)))) : null;

            if (setlookups != null && rows.Length > 1)
            {
                // A file matches when its lowercased name starts with a set code. For example,
                // "a100-rev2.pdf" matches "A100". Any unmatched file aborts the whole upload.
                var unmatched = files.Where(x => !setlookups.Keys.Any(key => Path.GetFileName(x.Item1).ToLower().ToLower().StartsWith(key.ToLower())));
                if (unmatched.Any())
                {
                    System.Windows.MessageBox.Show("Unable to match the following files:\n" + string.Join("\n", unmatched));
                    return;
                }
            }

            var ids = rows.Select(r => r.Get<JobDocumentSetMileStone, Guid>(c => c.ID, true)).ToArray();
            // The existing links of all target milestones are read, so the upload can tell new
            // files from replacements.
            var jobdocsetfiles = Client.Query<JobDocumentSetMileStoneFile>(
                Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.ID).InList(ids),
                Columns.None<JobDocumentSetMileStoneFile>()
                    .Add(x => x.ID)
                    .Add(x => x.Document.ID)
                    .Add(x => x.Document.FileName)
            ).ToObjects<JobDocumentSetMileStoneFile>().ToList();
            // ToDictionary throws if two linked documents share a lowercased file name.
            var currentfiles = jobdocsetfiles
                .ToDictionary(x => x.Document.FileName.ToLower(), x => x.Document.ID);

            // Existing files are found by comparing lowercased file names with the names already
            // linked to these milestones.
            var matched = (files.Select(x => x.Item1)).Where(x => currentfiles.ContainsKey(Path.GetFileName(x).ToLower()));

            var replace = false;
            if (matched.Any())
            {
                var result = MessageWindowBuilder.Display(MessageWindow.New().Title("Replace Files")
                    .Message("The following files already exist!\n\n Do you wish to replace them?\n\n" + string.Join("\n", matched))
                    .AddYesButton("Replace Files")
                    .AddNoButton("Keep Existing")
                    .AddCancelButton("Cancel")
                ).Result;
                if (result == MessageWindowResult.Cancel)
                    return;
                // Cancel stops the upload. "Keep Existing" skips every file whose name already
                // exists.
                replace = result == MessageWindowResult.Yes;
            }

            // The count is captured from inside the modal progress for the message afterwards.
            int doccount = 0;
            Progress.ShowModal("Uploading Files", progress =>
            {
                var documents = new List<Document>();

                var missing = new List<Document>();
                List<JobDocumentSetMileStoneFile> docsetfiles = new List<JobDocumentSetMileStoneFile>();

                // Each pair holds the path and an optional stream. A null stream means
                // CreateDocument reads from disk.
                foreach (var (file, stream) in files)
                {
                    var filename = Path.GetFileName(file).ToLower();
                    // With "Keep Existing" chosen, files whose names are already linked are
                    // skipped before any conversion.
                    if (!replace && matched.Any(x => Path.GetFileName(x).ToLower() == filename)) continue;
                    var doc = CreateDocument(file, stream);
                    documents.Add(doc);
                    if (currentfiles.TryGetValue(filename, out var moldid))
                    {
                        // A replaced file keeps the existing document ID, so saving overwrites
                        // that document. The link thumbnail is cleared so it is rebuilt.
                        doc.SetID(moldid);
                        // The existing link is found through the reused document ID, so the link
                        // itself is saved again rather than duplicated.
                        var oldjobdocsetfile =
                            jobdocsetfiles.FirstOrDefault(x => x.Document.ID == doc.ID);
                        if (oldjobdocsetfile != null)
                        {
                            oldjobdocsetfile.Document.ID = doc.ID;
                            oldjobdocsetfile.Thumbnail = null;
                            docsetfiles.Add(oldjobdocsetfile);
                        }
                    }
                    else
                        missing.Add(doc);
                }

                // Documents are saved before the links so that the new document IDs exist when the
                // links are built.
                Client.Save(documents, "Uploaded by User");

                progress.Report("Updating Links");
                // Only new documents need new links. Replacements reuse the links updated above.
                foreach (var doc in missing)
                {
                    var docsetfile = new JobDocumentSetMileStoneFile();
                    if (setlookups != null)
                    {
                        var filename = Path.GetFileName(doc.FileName).ToLower();
                        // The first set code that prefixes the file name wins. With codes "A10"
                        // and "A100", either one can take "a100x.pdf" depending on key order.
                        var key = setlookups.Keys.FirstOrDefault(key => filename.StartsWith(key.ToLower()));
                        // The earlier unmatched check keeps a matching prefix for each file here,
                        // since CreateDocument only lowercases the name or changes its extension.
                        docsetfile.Entity.ID = setlookups[key];
                    }
                    else
                    {
                        // With a single row, every new document is linked to that one milestone.
                        docsetfile.Entity.ID = rows.First().Get<JobDocumentSetMileStone, Guid>(c => c.ID, true);
                    }

                    docsetfile.Document.ID = doc.ID;
                    docsetfiles.Add(docsetfile);
                }
                // Replaced and new links are saved together in one call.
                Client.Save(docsetfiles, "Uploaded by User");

                doccount = documents.Count;
            });
            // A count of zero is shown as "No".
            MessageWindow.ShowMessage($"{(doccount > 0 ? doccount.ToString() : "No")} Files Uploaded", "Success");
            Refresh();
        }

        /// <summary>
        /// Menu entry for uploads. It reports when no rows are given, otherwise asks for PDFs and
        /// passes them on with no streams.
        /// </summary>
        private void UploadFiles(CoreRow[] rows)
        {
            if (rows.Length < 1)
                System.Windows.MessageBox.Show("No Rows Selected");
            else
            {
                if (SelectFiles(out var files))
                    UploadFiles(rows, files.Select(x => new Tuple<string, Stream>(x, null)));
            }
        }

        /// <summary>
        /// For each set, finds the most recent milestone of the given type, or of an earlier type
        /// in _types order, from the cached table. For example, with types A, B and C in that order
        /// and typeid C, a set with milestones of A and B but none of C gets its last B. Sets with
        /// none are left out of the result.
        /// </summary>
        Dictionary<Guid, JobDocumentSetMileStone> GetPreviousMileStones(Guid[] setids, Guid typeid)
        {
            var results = new Dictionary<Guid, JobDocumentSetMileStone>();
            foreach (var setid in setids)
            {
                // The search starts at the type's own position in _types order and steps back
                // while the index is not negative. The latest row found for the set is used, and an
                // unknown type gives -1, so nothing is searched.
                var typeindex = _types.Keys.ToList().IndexOf(typeid);
                JobDocumentSetMileStone milestone = null;
                while (milestone == null && typeindex >= 0)
                {
                    milestone = _milestones.Rows.LastOrDefault(r =>
                        r.Get<JobDocumentSetMileStone, Guid>(c => c.DocumentSet.ID, true) == setid
                        && r.Get<JobDocumentSetMileStone, Guid>(c => c.Type.ID, true) == _types.Keys.ToArray()[typeindex])?.ToObject<JobDocumentSetMileStone>();
                    typeindex -= 1;
                }
                if (milestone != null)
                    results[setid] = milestone;
            }

            return results;
        }

        /// <summary>
        /// Creates one NotStarted milestone per set with the given due date, offers to copy file
        /// links from each set's previous milestone, and opens them all in the milestone editor.
        /// The links are attached after saving or, for a single milestone, preloaded into the
        /// editor.
        /// </summary>
        private void CreateMileStone(Guid[] setids, Guid typeid, DateTime duedate)
        {
            var copyfiles = false;
            var prevmilestones = GetPreviousMileStones(setids, typeid);
            // The copy prompt appears only if at least one previous milestone reports attachments.
            // Cancel ends the action before anything is built.
            if (prevmilestones.Any(x => x.Value.Attachments > 0))
            {
                var choice = System.Windows.MessageBox.Show("Do you wish to copy the files from the previous milestones?", "Copy Files", MessageBoxButton.YesNoCancel);
                if (choice == MessageBoxResult.Cancel)
                    return;
                copyfiles = choice == MessageBoxResult.Yes;
            }

            // Each new milestone is mapped to the file links copied for it, which are empty when
            // nothing is copied.
            Dictionary<JobDocumentSetMileStone, JobDocumentSetMileStoneFile[]> updates = new Dictionary<JobDocumentSetMileStone, JobDocumentSetMileStoneFile[]>();
            foreach (var setid in setids)
            {
                JobDocumentSetMileStone jobdocsetMileStone = new JobDocumentSetMileStone();
                jobdocsetMileStone.DocumentSet.ID = setid;
                jobdocsetMileStone.Type.ID = typeid;
                jobdocsetMileStone.Status = JobDocumentSetMileStoneStatus.NotStarted;
                jobdocsetMileStone.Due = duedate;
                JobDocumentSetMileStoneFile[] docsetfiles = Array.Empty<JobDocumentSetMileStoneFile>();

                // Files are copied only when the user agreed and the previous milestone reports
                // attachments.
                if (copyfiles && prevmilestones.TryGetValue(setid, out var prevmilestone) && prevmilestone.Attachments > 0)
                {
                    // The copied links are loaded as objects still pointing at the previous
                    // milestone. Their Entity is changed to the new milestone only after saving.
                    docsetfiles = new Client<JobDocumentSetMileStoneFile>().Query(
                        Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.ID).InList(prevmilestone.ID),
                        Columns.Required<JobDocumentSetMileStoneFile>()
                            .Add(x => x.Entity.DocumentSet.ID)
                            .Add(x => x.Document.FileName)
                            .Add(x => x.Document.ID),
                        new SortOrder<JobDocumentSetMileStoneFile>(x => x.Document.FileName)
                    ).Rows.Select(r => r.ToObject<JobDocumentSetMileStoneFile>()).ToArray();
                }
                updates[jobdocsetMileStone] = docsetfiles;
            }
            JobDocumentSetMileStoneGrid grid = new JobDocumentSetMileStoneGrid();
            // Runs after the editor saves, once the new milestones have IDs the copied links can
            // point at.
            grid.OnAfterSave += (form, items) =>
            {
                // With a single milestone, its copied files are handed to the editor through the
                // callback instead of being saved here.
                if (updates.Keys.Count == 1) return;
                List<JobDocumentSetMileStoneFile> filelinks = new List<JobDocumentSetMileStoneFile>();
                foreach (var item in updates.Keys)
                {
                    foreach (var filelink in updates[item])
                    {
                        // The link objects are reused, so changing their Entity and saving them
                        // moves the links to the new milestones rather than copying them.
                        filelink.Entity.ID = item.ID;
                        filelinks.Add(filelink);
                    }
                }

                if (filelinks.Any())
                {
                    new Client<JobDocumentSetMileStoneFile>().Save(filelinks, "");
                }
            };
            // The callback lets the editor ask for preloaded child data by type. It answers only
            // for file links in the single-milestone case and returns null otherwise.
            if (grid.EditItems(updates.Keys.ToArray(), type =>
            {
                // The single-milestone case preloads the copied file links as a table for the
                // editor's file page.
                if (type == typeof(JobDocumentSetMileStoneFile) && updates.Keys.Count == 1)
                {
                    var table = new CoreTable();
                    table.LoadColumns(typeof(JobDocumentSetMileStoneFile));
                    table.LoadRows(updates[updates.Keys.First()]);
                    return table;
                }
                return null;
            }, true))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Writes the new status to each given milestone row and saves them together. A null date
        /// leaves its field alone, while any other value, including MinValue, is written.
        /// </summary>
        private void ChangeMileStoneStatus(CoreRow[] rows, JobDocumentSetMileStoneStatus newstatus, DateTime? issued, DateTime? closed)
        {
            // The objects come from the cached rows, so they hold only the columns the Refresh
            // query loaded.
            var data = rows.Select(r => r.ToObject<JobDocumentSetMileStone>()).ToArray();
            foreach (var row in data)
            {
                // A null date leaves that field unchanged, while DateTime.MinValue blanks it.
                if (issued != null)
                    row.Submitted = issued.Value;
                if (closed != null)
                    row.Closed = closed.Value;
                row.Status = newstatus;
            }

            using (new WaitCursor())
            {
                new Client<JobDocumentSetMileStone>().Save(data, "Changed Status to " + newstatus.ToString().SplitCamelCase());
            }

            Refresh();
        }

        /// <summary>
        /// Reloads the selected milestones in full by ID, unlike the status change which uses
        /// cached rows, and refreshes only if the editor saved.
        /// </summary>
        private void EditMileStones(CoreRow[] rows)
        {
            var ids = rows.Select(r => r.Get<JobDocumentSetMileStone, Guid>(x => x.ID, true)).ToArray();
            var mileStones = new Client<JobDocumentSetMileStone>().Query(
                Filter<JobDocumentSetMileStone>.Where(x => x.ID).InList(ids),
                null
            ).Rows.Select(r => r.ToObject<JobDocumentSetMileStone>()).ToArray();

            if (new JobDocumentSetMileStoneGrid().EditItems(mileStones))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Deletes the given milestones straight away, with no confirmation, and refreshes.
        /// </summary>
        private void DeleteMileStone(CoreRow[] rows)
        {
            var data = rows.Select(r => r.ToObject<JobDocumentSetMileStone>()).ToArray();
            using (new WaitCursor())
            {
                new Client<JobDocumentSetMileStone>().Delete(data, "Deleted by User");
            }
            Refresh();
        }

        /// <summary>
        /// Builds a tooltip for a milestone cell from its notes, its file names and its task
        /// history. Files and tasks are queried from the server each time the tooltip opens.
        /// </summary>
        private void TreeGrid_OnCellToolTipOpening(object sender, TreeGridCellToolTipOpeningEventArgs e)
        {
            var mappingname = e.Column.MappingName;
            var blockkey = mappingname.Replace("Blocks[", "").Replace("]", "");
            // Blocks are keyed without the "Blocks[...]" wrapper.
            var blockjson = (e.Record as DocumentSetNode).Blocks[blockkey];

            if (blockjson.IsNullOrWhiteSpace())
                return;

            // The block's counts decide below whether files and tasks are queried at all.
            var block = Serialization.Deserialize<JobDocumentSetMileStoneBlock>(blockjson.ToString(), false);

            TextBlock text = new TextBlock();

            if (!string.IsNullOrWhiteSpace(block.Notes))
            {
                text.Inlines.Add(new Run("Milestone Notes\n")
                {
                    FontWeight = FontWeights.Bold,
                    TextDecorations = TextDecorations.Underline
                });
                // "=" characters are removed and double line breaks collapsed before the notes are
                // shown.
                text.Inlines.Add(new Run(block.Notes.Replace("=", "").Replace("\n\n", "\n"))
                {
                    FontStyle = FontStyles.Italic
                });
            }

            // Files and tasks share one MultiQuery, so both lists cost a single round trip.
            MultiQuery query = new MultiQuery();
            // Files and tasks are only queried when the block's counts are above zero. With
            // neither, no query runs.
            if (block.Attachments > 0)
                query.Add<JobDocumentSetMileStoneFile>(
                    Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.ID).IsEqualTo(block.ID),
                    Columns.None<JobDocumentSetMileStoneFile>()
                        .Add(x => x.Document.FileName),
                    new SortOrder<JobDocumentSetMileStoneFile>(x => x.Document.FileName)
                );
            if (block.Kanbans > 0)
                query.Add<JobDocumentSetMileStoneKanban>(
                    Filter<JobDocumentSetMileStoneKanban>.Where(x => x.Entity.ID).IsEqualTo(block.ID),
                    Columns.None<JobDocumentSetMileStoneKanban>()
                        .Add(x => x.Kanban.Number)
                        .Add(x => x.Kanban.Title)
                        .Add(x=>x.Kanban.Completed),
                    new SortOrder<JobDocumentSetMileStoneKanban>(x=>x.Kanban.Number)
                    );
            // When no query was added, the tooltip shows only the notes, if any.
            if (query.Count > 0)
            {
                query.Query();
                if (query.Contains<JobDocumentSetMileStoneFile>())
                {
                    var files = query.Get<JobDocumentSetMileStoneFile>();
                    if (files.Rows.Any())
                    {
                        // A blank line separates each section from the one above, but only when
                        // there is one above.
                        if (text.Inlines.Any())
                            text.Inlines.Add(new Run("\n\n"));
                        text.Inlines.Add(new Run("Uploaded Files")
                        {
                            FontWeight = FontWeights.Bold,
                            TextDecorations = TextDecorations.Underline
                        });
                        foreach (var row in files.Rows)
                        {
                            text.Inlines.Add(new Run("\n" + row.Get<JobDocumentSetMileStoneFile, string>(c => c.Document.FileName, true))
                            {
                                FontStyle = FontStyles.Italic
                            });
                        }
                    }
                }

                if (query.Contains<JobDocumentSetMileStoneKanban>())
                {
                    var tasks = query.Get<JobDocumentSetMileStoneKanban>();
                    if (tasks.Rows.Any())
                    {
                        if (text.Inlines.Any())
                            text.Inlines.Add(new Run("\n\n"));
                        text.Inlines.Add(new Run("Task History")
                        {
                            FontWeight = FontWeights.Bold,
                            TextDecorations = TextDecorations.Underline
                        });
                        // Each task is shown as "number: title". Tasks with a Completed date are
                        // struck through.
                        foreach (var row in tasks.Rows)
                        {
                            text.Inlines.Add(new Run(
                                $"\n{row.Get<JobDocumentSetMileStoneKanban, int>(c=>c.Kanban.Number, true)}: {row.Get<JobDocumentSetMileStoneKanban, string>(c=>c.Kanban.Title, true)}")
                            {
                                FontStyle = FontStyles.Italic,
                                TextDecorations = row.Get<JobDocumentSetMileStoneKanban, DateTime>(x=>x.Kanban.Completed, true).IsEmpty()?null: TextDecorations.Strikethrough
                            });
                        }
                    }
                }
            }

            if (!text.Inlines.Any())
            {
                // A null template stops an empty tooltip from showing.
                e.ToolTip.Template = null;
                return;
            }

            // The template wraps the text in a rounded yellow border and is created again for each
            // tooltip.
            e.ToolTip.Template = TemplateGenerator.CreateControlTemplate(typeof(ToolTip), () =>
            {
                var border = new Border
                {
                    BorderBrush = new SolidColorBrush(Colors.Gray),
                    BorderThickness = new Thickness(0.75),
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(Colors.LightYellow),
                    Padding = new Thickness(5),
                    Child = text
                };
                return border;
            });
        }

        /// <summary>
        /// Adds one item per milestone type, shown by description, that calls the given action with
        /// that type's ID. With no types it adds one disabled item instead.
        /// </summary>
        private void AddTypes(MenuItem parent, Action<Guid> addfunction)
        {
            if (_types.Count == 0)
            {
                var none = new MenuItem
                {
                    Header = "No Document Milestones",
                    IsEnabled = false,
                };
                parent.Items.Add(none);
            }
            else
            {
                foreach (var type in _types.Keys)
                {
                    var item = new MenuItem()
                    {
                        Header = _types[type].Description,
                        Tag = type
                    };
                    item.Click += (object o, RoutedEventArgs e) => addfunction(type);
                    parent.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Opens the add menu: individual files, sets of files (each split by milestone type) and a
        /// manual set. It requires a folder to be chosen first.
        /// </summary>
        private void Add_OnClick(object sender, RoutedEventArgs e)
        {
            if (FolderIDs?.Any() != true)
            {
                System.Windows.MessageBox.Show("Please choose a Folder first!");
                return;
            }

            // Only the first folder ID is checked, and it is the folder new sets are placed in.
            if (FolderIDs.First() == CoreUtils.FullGuid)
            {
                System.Windows.MessageBox.Show("Cannot add items to this folder.");
                return;
            }

            // The menu is opened directly, without a placement target.
            var menu = new ContextMenu();
            var oneToOne = new MenuItem()
            {
                Header = "Add Individual Files"
            };
            AddTypes(oneToOne, AddOneToOneFiles);
            menu.Items.Add(oneToOne);
            var manyToOne = new MenuItem()
            {
                Header = "Add Sets of Files"
            };
            AddTypes(manyToOne, AddManyToOneFiles);
            menu.Items.Add(manyToOne);
            menu.Items.Add(new Separator());

            var manual = new MenuItem()
            {
                Header = "Add Document Set Manually"
            };
            manual.Click += (object o, RoutedEventArgs e) =>
            {
                AddDocumentSet();
            };
            menu.Items.Add(manual);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Creates one set per chosen PDF, each with one InProgress milestone of the given type due
        /// today and a link to the uploaded document. All sets go into the first selected folder
        /// and take the current filter IDs.
        /// </summary>
        private void AddOneToOneFiles(Guid type)
        {
            if (!SelectFiles(out var filenames))
                return;
            // The target folder is the first selected one, or Guid.Empty when there is no
            // selection.
            var folderid = FolderIDs?.FirstOrDefault() ?? Guid.Empty;
            Progress.ShowModal("Preparing Upload", progress =>
            {
                Dictionary<string, Tuple<Document, JobDocumentSet, JobDocumentSetMileStone, JobDocumentSetMileStoneFile>> documents = new Dictionary<string, Tuple<Document, JobDocumentSet, JobDocumentSetMileStone, JobDocumentSetMileStoneFile>>();
                foreach (var filename in filenames)
                {
                    // The bytes are read as is, with no PDF conversion, because SelectFiles offers
                    // only PDFs.
                    var filedata = System.IO.File.ReadAllBytes(filename);
                    Document file = new Document
                    {
                        FileName = Path.GetFileName(filename).ToLower(),
                        Data = filedata,
                        CRC = filedata.CalculateCRC(),
                        TimeStamp = new FileInfo(filename).LastWriteTime
                    };
                    JobDocumentSet set = new JobDocumentSet();
                    set.Job.ID = Master?.ID ?? Guid.Empty;
                    set.Job.Synchronise(Master ?? new Job());
                    set.Folder.ID = folderid;
                    // Code and description are both the uppercased file name without its
                    // extension.
                    set.Code = Path.GetFileNameWithoutExtension(filename).ToUpper();
                    set.Description = Path.GetFileNameWithoutExtension(filename).ToUpper();
                    set.Discipline.ID = DisciplineID;
                    set.Type.ID = TypeID;
                    set.Category.ID = CategoryID;
                    set.Area.ID = AreaID;
                    JobDocumentSetMileStone mileStone = new JobDocumentSetMileStone();
                    mileStone.Type.ID = type;
                    mileStone.Status = JobDocumentSetMileStoneStatus.InProgress;
                    mileStone.Due = DateTime.Today;
                    JobDocumentSetMileStoneFile link = new JobDocumentSetMileStoneFile();
                    // Entries are keyed by full path, so picking the same path twice keeps a
                    // single entry.
                    documents[filename] = (file, set, mileStone, link).ToTuple();
                }

                // The saves run in dependency order: documents, then sets, then milestones, then
                // links. Each step reads IDs filled in by the one before.
                progress.Report("Uploading Files");
                var docs = documents.Select(x => x.Value.Item1);
                new Client<Document>().Save(docs, "Uploaded By File Selection");

                progress.Report("Creating Document Sets");
                var sets = documents.Select(x => x.Value.Item2);
                new Client<JobDocumentSet>().Save(sets, "Uploaded by File Selection");

                progress.Report("Creating MileStones");
                foreach (var key in documents.Keys)
                {
                    documents[key].Item3.DocumentSet.ID = documents[key].Item2.ID;
                }
                var mileStones = documents.Select(x => x.Value.Item3);
                new Client<JobDocumentSetMileStone>().Save(mileStones, "Uploaded by File Selection");

                progress.Report("Linking Documents");
                foreach (var key in documents.Keys)
                {
                    documents[key].Item4.Entity.ID = documents[key].Item3.ID;
                    documents[key].Item4.Document.ID = documents[key].Item1.ID;
                }
                var links = documents.Select(x => x.Value.Item4);
                new Client<JobDocumentSetMileStoneFile>().Save(links, "Uploaded by File Selection");
            });
            // The count shown is the number of paths picked, not the number of sets saved.
            System.Windows.MessageBox.Show($"{filenames.Length} Document Sets Created");
            Refresh();
        }

        /// <summary>
        /// Creates one set for all the chosen PDFs through the set editor, then after it saves adds
        /// one InProgress milestone of the given type with every file linked to it.
        /// </summary>
        private void AddManyToOneFiles(Guid type)
        {
            if (!SelectFiles(out var filenames))
                return;
            var folderid = FolderIDs?.FirstOrDefault() ?? Guid.Empty;
            JobDocumentSet set = new JobDocumentSet();
            set.Job.ID = Master?.ID ?? Guid.Empty;
            set.Job.Synchronise(Master ?? new Job());
            set.Folder.ID = folderid;
            set.Discipline.ID = DisciplineID;
            set.Type.ID = TypeID;
            set.Category.ID = CategoryID;
            set.Area.ID = AreaID;
            // The set editor lets the user fill in code and description before anything is saved.
            DynamicDataGrid<JobDocumentSet> setgrid = new DynamicDataGrid<JobDocumentSet>();
            // The milestone and its files are created only after the set editor has saved, and
            // they use the set's new ID.
            setgrid.OnAfterSave += (form, items) =>
            {
                Progress.ShowModal("Creating MileStone", progress =>
                {
                    // Despite its name, this object is the new milestone. It is saved first so its
                    // ID exists for the links.
                    JobDocumentSetMileStone file = new JobDocumentSetMileStone();
                    file.DocumentSet.ID = set.ID;
                    file.Type.ID = type;
                    file.Status = JobDocumentSetMileStoneStatus.InProgress;
                    file.Due = DateTime.Today;
                    new Client<JobDocumentSetMileStone>().Save(file, "Uploaded By File Selection");

                    progress.Report("Uploading Files");
                    List<Document> docs = new List<Document>();
                    foreach (var filename in filenames)
                    {
                        var filedata = System.IO.File.ReadAllBytes(filename);
                        Document doc = new Document
                        {
                            FileName = Path.GetFileName(filename).ToLower(),
                            Data = filedata,
                            CRC = filedata.CalculateCRC(),
                            TimeStamp = new FileInfo(filename).LastWriteTime
                        };

                        docs.Add(doc);
                        // The whole list is passed to Save on each pass of the loop.
                        new Client<Document>().Save(docs, "Uploaded by File Selection");
                    }

                    progress.Report("Creating File Links");
                    List<JobDocumentSetMileStoneFile> links = new List<JobDocumentSetMileStoneFile>();
                    // Links are built once all documents are saved, so each document's ID is
                    // available.
                    foreach (var doc in docs)
                    {
                        var link = new JobDocumentSetMileStoneFile();
                        link.Entity.ID = file.ID;
                        link.Document.ID = doc.ID;
                        links.Add(link);
                    }
                    new Client<JobDocumentSetMileStoneFile>().Save(links, "Uploaded by File Selection");
                });
            };
            // The message and Refresh follow only a successful edit. A cancelled edit saves no
            // milestone or files.
            if (setgrid.EditItems(new[] { set }))
            {
                System.Windows.MessageBox.Show($"{filenames.Length} files uploaded");
                Refresh();
            }
        }

        /// <summary>
        /// Opens the set editor for a blank set placed in the first selected folder with the
        /// current job and filter IDs, and refreshes if it was saved.
        /// </summary>
        private void AddDocumentSet()
        {
            var folder = FolderIDs?.FirstOrDefault() ?? Guid.Empty;
            JobDocumentSet set = new JobDocumentSet();
            set.Job.ID = Master?.ID ?? Guid.Empty;
            set.Job.Synchronise(Master ?? new Job());
            set.Folder.ID = folder;
            set.Discipline.ID = DisciplineID;
            set.Type.ID = TypeID;
            set.Category.ID = CategoryID;
            set.Area.ID = AreaID;
            if (new DynamicDataGrid<JobDocumentSet>().EditItems(new[] { set }))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Toolbar edit. It needs a selection and passes every selected set's ID to
        /// EditDocumentSets.
        /// </summary>
        private void Edit_OnClick(object sender, RoutedEventArgs e)
        {
            if (treeGrid.SelectedItem is null)
            {
                System.Windows.MessageBox.Show("Please choose a Document Set first");
                return;
            }

            var setIDs = treeGrid.SelectedItems.Select(x => (x as DocumentSetNode).ID).ToArray();
            EditDocumentSets(setIDs);
        }

        /// <summary>
        /// Loads the sets in full by ID, opens them in the editor and, on save, updates the
        /// matching nodes in place instead of running a full Refresh.
        /// </summary>
        private void EditDocumentSets(Guid[] setIDs)
        {
            var sets = new Client<JobDocumentSet>().Query(
                Filter<JobDocumentSet>.Where(x => x.ID).InList(setIDs),
                null
            ).Rows.Select(x => x.ToObject<JobDocumentSet>()).ToArray();
            // A successful edit only rewrites the description and detail text of the matching
            // nodes. The tree structure and the milestones stay as loaded until the next Refresh.
            if (new DynamicDataGrid<JobDocumentSet>().EditItems(sets, null, false))
            {
                UpdateNodes(sets);
            }
        }

        /// <summary>
        /// Rebuilds each matching node's description and details blocks from the edited objects,
        /// using the same blank-tag and duplicate rules as Refresh. Does nothing before the first
        /// Refresh.
        /// </summary>
        private void UpdateNodes(IEnumerable<JobDocumentSet> sets)
        {
            if (_documentsets is null) return;
            foreach (var set in sets)
            {
                // Sets not present in the current node collection are skipped.
                var node = _documentsets.GetNode(set.ID);
                if (node != null)
                {
                    var tags = new[]
                    {
                        set.Discipline.Description,
                        set.Type.Description,
                        set.Category.Description,
                        set.Area.Description
                    }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();

                    var desc = new JobDocumentSetDescriptionBlock(set.ID, set.Code, set.Description, tags);
                    node.Description = Serialization.Serialize(desc, false);

                    var det = new JobDocumentSetDetailsBlock()
                    {
                        ID = set.ID,
                        Date = set.Date,
                        Size = set.Size,
                        Scale = set.Scale,
                        Employee = set.Employee.Name
                    };
                    node.Details = Serialization.Serialize(det, false);
                }
            }
        }

        /// <summary>
        /// Switches between showing every milestone and only the last per set and type. The label
        /// names the mode the next click switches to.
        /// </summary>
        private void HideRejected_OnClick(object sender, RoutedEventArgs e)
        {
            _hidesuperceded = !_hidesuperceded;
            HideSupercededLabel.Content = _hidesuperceded ? "Show All" : "Last Only";
            Refresh();
        }

        /// <summary>
        /// Deletes the selected sets after confirmation. Unselected children can be deleted along
        /// with them or kept by moving them to the top level first.
        /// </summary>
        private void Delete_OnClick(object sender, RoutedEventArgs e)
        {
            if (treeGrid.SelectedItems is null || !treeGrid.SelectedItems.Any())
            {
                System.Windows.MessageBox.Show("Please choose a Document Set first");
                return;
            }

            if (System.Windows.MessageBox.Show("Are you sure you wish to delete the selected Document Sets?", "Confirm Delete",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            List<JobDocumentSet> updates = new List<JobDocumentSet>();
            List<DocumentSetNode> rogues = new List<DocumentSetNode>();
            // A direct cast is used, so each selected item has to be a DocumentSetNode.
            var items = treeGrid.SelectedItems.Select(x => (DocumentSetNode) x).ToArray();
            foreach (var item in items)
            {
                // Children that are not themselves selected are collected so the user can decide
                // what happens to them.
                var children = item.Children.Where(x => !items.Contains(x));
                if (children.Any())
                {
                    rogues.AddRange(children);
                }
            }

            if (rogues.Any())
            {
                var result = System.Windows.MessageBox.Show("These Document Sets contain children!\nDo you wish to delete these as well?", "Delete Children", MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Cancel)
                    return;
                // Answering No turns those children into top-level sets before their parents are
                // deleted. Answering Yes saves no parent changes.
                if (result == MessageBoxResult.No)
                {
                    foreach (var rogue in rogues)
                    {
                        var update = new JobDocumentSet();
                        update.SetID(rogue.ID);
                        update.Parent.ID = Guid.Empty;
                        updates.Add(update);
                    }
                }
            }

            // Parent changes are saved before the deletes, so kept children are detached before
            // their parents go.
            Progress.ShowModal("Deleting Document Set", progress =>
            {
                if (updates.Any())
                {
                    new Client<JobDocumentSet>().Save(updates, "Parent Document Deleted");
                }

                // Sets are deleted by ID alone.
                var data = items.Select(x => new JobDocumentSet() { ID = x.ID }).ToArray();
                new Client<JobDocumentSet>().Delete(data, "Deleted By User");
            });
            Refresh();
        }

        /// <summary>
        /// Switches between tree and flat layout and reloads. The label names the layout the next
        /// click will show.
        /// </summary>
        private void FlatList_OnClick(object sender, RoutedEventArgs e)
        {
            _flatlist = !_flatlist;
            FlatListLabel.Content = _flatlist ? "Tree View" : "Flat List";
            Refresh();
        }

        /// <summary>
        /// Switches whether retired sets are queried and reloads. The label names the mode the next
        /// click switches to.
        /// </summary>
        private void IncludeRetired_OnClick(object sender, RoutedEventArgs e)
        {
            _includeretired = !_includeretired;
            IncludeRetiredLabel.Content = _includeretired ? "Active Only" : "Include Retired";
            Refresh();
        }

        /// <summary>
        /// Selection changes need no handling here. The context menu and actions read the selection
        /// when they run.
        /// </summary>
        private void TreeGrid_OnSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Reports the milestone under the new current cell. Cells without a block key, such as
        /// Description and Details, raise the event with null.
        /// </summary>
        private void TreeGrid_OnCurrentCellActivated(object sender, CurrentCellActivatedEventArgs e)
        {
            if (treeGrid.CurrentItem is not DocumentSetNode node) return;

            var name = treeGrid.Columns[e.CurrentRowColumnIndex.ColumnIndex].MappingName.Replace("Blocks[", "").Replace("]", "");
            if (!node.Blocks.ContainsKey(name))
            {
                // A cell outside the milestone columns reports null to listeners.
                MileStoneSelected?.Invoke(null);
                return;
            }
            // The block is deserialized fresh, so listeners get their own object.
            var milestone = Serialization.Deserialize<JobDocumentSetMileStoneBlock>(node.Blocks[name], false);

            MileStoneSelected?.Invoke(milestone);
        }

        /// <summary>
        /// Double-clicking any cell of a row edits that row's set.
        /// </summary>
        private void TreeGrid_OnCellDoubleTapped(object sender, TreeGridCellDoubleTappedEventArgs e)
        {
            if (e.Record is DocumentSetNode node) EditDocumentSets(new[] { node.ID });
        }

        /// <summary>
        /// Builds an Excel sheet of the current view, with six fixed set columns followed by each
        /// type's block columns, and one row per node showing revision codes coloured by status. It
        /// then asks where to save and opens the saved file.
        /// </summary>
        private void Export_OnClick(object sender, RoutedEventArgs e)
        {
            var excelEngine = new ExcelEngine();
            var workbook = excelEngine.Excel.Workbooks.Create(1);
            workbook.Version = ExcelVersion.Excel2007;
            var sheet = workbook.Worksheets[0];
            sheet.Name = "Document Register";

            int row = 1;
            int column = 1;
            // The six fixed headers take columns 1 to 6, so milestone columns start at column 7.
            SetHeader(sheet, row, column++, "Document Number", 40, false, false);
            SetHeader(sheet, row, column++, "Description", 80, false, false);
            SetHeader(sheet, row, column++, "Discipline", 15, true, false);
            SetHeader(sheet, row, column++, "Type", 15, true, false);
            SetHeader(sheet, row, column++, "Category", 15, true, false);
            SetHeader(sheet, row, column++, "ITP Area", 15, true, false);

            // Maps each mapping name to its sheet column. For example, a first type "DA" with two
            // blocks gets "Blocks[DA_1]" at 7 and "Blocks[DA_2]" at 8, with row 1 cells 7 to 8
            // merged, and the next type starts at 9.
            var blocknames = new Dictionary<string, int>();
            foreach (var typeid in _types.Keys)
            {
                var mileStoneType = _types[typeid];
                // The type code heads a merged cell spanning all of that type's block columns.
                SetHeader(sheet, row, column, mileStoneType.Code, 5, true, true);
                sheet.Range[row, column].Text = mileStoneType.Code;
                // The merge spans as many cells as the type has grid columns. A single column
                // needs no merge.
                var width = _types[typeid].Columns.Count;
                if (width > 1)
                    sheet.Range[row, column, row, column + width - 1].Merge();
                foreach (var block in mileStoneType.Columns)
                {
                    sheet.SetColumnWidth(column, 5);
                    blocknames[block] = column++;
                }
            }

            row++;
            // Rows follow the node collection, so the export uses the same order as the view.
            foreach (var node in _documentsets.Nodes)
            {
                JobDocumentSetDescriptionBlock desc = Serialization.Deserialize<JobDocumentSetDescriptionBlock>(node.Description, false);
                // The node's description block gives the set ID used to fetch the tag values from
                // Data.
                var jobDocSetrow = Data.Rows.FirstOrDefault(r => r.Get<JobDocumentSet, Guid>(c => c.ID, true) == desc.ID);

                if (jobDocSetrow != null)
                {
                    column = 1;
                    SetContent(sheet, row, column++, desc.Code, false, false, Drawing.Color.Transparent);
                    SetContent(sheet, row, column++, desc.Description, false, true, Drawing.Color.Transparent);
                    SetContent(sheet, row, column++, jobDocSetrow.Get<JobDocumentSet, string>(c => c.Discipline.Description, true), true, false, Drawing.Color.Transparent);
                    SetContent(sheet, row, column++, jobDocSetrow.Get<JobDocumentSet, string>(c => c.Type.Description, true), true, false, Drawing.Color.Transparent);
                    SetContent(sheet, row, column++, jobDocSetrow.Get<JobDocumentSet, string>(c => c.Category.Description, true), true, false, Drawing.Color.Transparent);
                    SetContent(sheet, row, column++, jobDocSetrow.Get<JobDocumentSet, string>(c => c.Area.Description, true), true, false, Drawing.Color.Transparent);
                    // Only blocks with content are written. Empty slots keep the sheet's default
                    // cell.
                    foreach (var block in node.Blocks.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(node.Blocks[block]))
                        {
                            var blk = Serialization.Deserialize<JobDocumentSetMileStoneBlock>(node.Blocks[block], false);
                            // blocknames is keyed with the "Blocks[...]" wrapper, while node keys
                            // have none.
                            column = blocknames[$"Blocks[{block}]"];

                            // The cell colour follows the milestone status. A blank revision is
                            // shown as "--".
                            var color = JobDocumentSetMileStoneConverter.StatusColors[blk.Status];

                            var revision = string.IsNullOrWhiteSpace(blk.Revision) ? "--" : blk.Revision;
                            // The revision cell is centred and filled with the status colour.
                            SetContent(sheet, row, column, revision, true, false, color);
                        }
                    }
                }
                // The row advances even when the set is missing from Data, which leaves a blank
                // row.
                row++;
            }

            // Borders and row heights are applied over the used range once every cell has been
            // written.
            sheet.UsedRange.BorderAround();
            sheet.UsedRange.BorderInside();
            sheet.UsedRange.AutofitRows();
            foreach (IRange r in sheet.UsedRange.Rows)
            {
                // After autofit, 5 points are added to each row as padding.
                r.RowHeight += 5;
                r.VerticalAlignment = ExcelVAlign.VAlignCenter;
            }

            // The save dialog appears only after the workbook is built. Its default name is a
            // timestamp and its folder is Documents.
            var dlg = new WpfForm.SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                FileName = $"Document Register {DateTime.Now:yyyy-MM-dd hh-mm-ss}.xlsx"
            };
            if (dlg.ShowDialog() == WpfForm.DialogResult.OK)
            {
                // A save failure, such as the file being open elsewhere, is reported in a message
                // instead of being thrown.
                try
                {
                    workbook.SaveAs(dlg.FileName);
                    Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error saving spreadsheet!\n\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes one cell. A non-null colour is always applied, so text cells get Transparent from
        /// the caller.
        /// </summary>
        private void SetContent(IWorksheet sheet, int row, int col, string text, bool center, bool wrap, Drawing.Color? color)
        {
            var range = sheet.Range[row, col];
            range.Text = text;
            range.WrapText = wrap;
            if (center) range.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
            if (color is not null) range.CellStyle.Color = color.Value;
        }

        /// <summary>
        /// Writes a silver header cell and sets the width of its whole sheet column.
        /// </summary>
        private void SetHeader(IWorksheet sheet, int row, int col, string text, double width, bool center, bool rotate)
        {
            var range = sheet.Range[row, col];
            range.Text = text;
            range.CellStyle.Color = Drawing.Color.Silver;
            sheet.SetColumnWidth(col, width);
            if (center) range.CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
            // A rotation of 90 writes the header vertically to fit the 5-wide milestone columns.
            if (rotate) range.CellStyle.Rotation = 90;
        }
    }
}
