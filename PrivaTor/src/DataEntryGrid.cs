/*
 * Shows a WPF grid of data entry records that are not archived and whose tag the current employee
 * may see, and lets the user split, regroup, archive, retag, annotate and upload them. The visible
 * tag list is loaded once per grid and then shared by the constructor, Reload and AI tag
 * resolution. ExtractAndEnrichAsync sends selected files to an LLM extractor and lets a matching
 * handler enrich each result. It keeps the results in memory by Document ID and flags retagged
 * ones as unread. Splitting runs through ExplodeDocuments into page groups, which SavePageGroups
 * combines into new PDFs and uploads through the same path as direct uploads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using System.Linq.Expressions;
using ObmeLor.WPF;
using System.IO;
using System.Runtime.InteropServices;
using PRS.Shared;
using PrivaTor.Panels.DataEntry;
using PrivaTor.Panels.DataEntry.AI;
using PrivaTor.Panels.DataEntry.Handlers;
using Syncfusion.Pdf;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class DataEntryGrid : DynamicDataGrid<DataEntryDocument>
{
    /// <summary>
    /// True while any Document ID remains in the unread set. IDs leave the set through
    /// MarkDetailRead, RemoveExtractionResult or DoRemove.
    /// </summary>
    public bool HasUnreadDetails => _unreadDetailIds.Count > 0;
    public int UnreadDetailCount => _unreadDetailIds.Count;

    public void MarkDetailRead(Guid documentId)
    {
        // HashSet.Remove on an absent ID does nothing, so marking the same document read twice is
        // harmless.
        _unreadDetailIds.Remove(documentId);
    }

    /// <summary>
    /// Keyed by Document ID, not by the DataEntryDocument row ID, and held only for the life of
    /// this grid instance.
    /// </summary>
    private readonly Dictionary<Guid, DocumentExtractionResult> _extractionResults = new();
    /// <summary>
    /// An ID is added here only at the moment its result is stored in _extractionResults, and every
    /// removal path clears this set as well. So each unread ID has a stored result.
    /// </summary>
    private readonly HashSet<Guid> _unreadDetailIds = new();
    /// <summary>
    /// Created once per grid. ResolveTagID and ResolveHandler pick from this list by
    /// ExtractionType, in the order CreateAll returns.
    /// </summary>
    private readonly List<DataEntryDocumentHandler> _handlers = DataEntryDocumentHandler.CreateAll();
    /// <summary>
    /// Filled lazily by GetVisibleTags and never reloaded. Changes to tags or their distribution
    /// show only in a newly created grid.
    /// </summary>
    private List<DataEntryTag> _tags;
    private static readonly ImageSource link = Lucide.link;

    public DataEntryGrid()
    {
        // These values are read back from rows later (tag for grouping, Document ID for files,
        // drag and extraction, EntityID for the link icon), so they are registered as hidden
        // columns rather than left out.
        HiddenColumns.Add(x => x.Tag.ID);
        HiddenColumns.Add(x => x.Tag.AppliesTo);
        HiddenColumns.Add(x => x.Document.ID);
        HiddenColumns.Add(x => x.Document.FileName);
        HiddenColumns.Add(x => x.EntityID);
        HiddenColumns.Add(x => x.Archived);
        HiddenColumns.Add(x => x.Note);
        // The left image column shows the link icon only for rows whose EntityID is set.
        ActionColumns.Add(new DynamicImageColumn(LinkedImage) { Position = DynamicActionColumnPosition.Left });

        // Uses the same visibility rule as Reload: documents on visible tags, plus untagged ones
        // for users allowed to set up tags. Only the Document ID column is fetched.
        var docCriteria = Filter<DataEntryDocument>.Where(x => x.Tag.ID)
            .InList(GetVisibleTags().Select(x => x.ID).ToArray());
        if (Security.IsAllowed<CanSetupDataEntryTags>())
        {
            _ = docCriteria.Or(x => x.Tag.ID).IsEqualTo(Guid.Empty);
        }

        var result = Client.Query<DataEntryDocument>(
            Filter<DataEntryDocument>.Where(x => x.Archived).IsEqualTo(DateTime.MinValue).And(docCriteria), Columns.None<DataEntryDocument>().Add(x => x.Document.ID));
        // Old cache entries are cleared first, then the cache is handed the Document IDs of every
        // non-archived visible record.
        DataEntryCache.Cache.ClearOld();
        DataEntryCache.Cache.EnsureStrict(result.Rows.Select(x => x.Get<DataEntryDocument, Guid>(x => x.Document.ID, true)).ToArray());
    }
    
    private ImageSource LinkedImage(CoreRow arg)
    {
        if (arg is not null)
        {
            // An empty EntityID means the record is unlinked, which DoChangeTags sets whenever a
            // tag changes. A null row gets the icon itself.
            return arg.Get<DataEntryDocument, Guid>(x => x.EntityID, true) != Guid.Empty ? link : null;
        }
        return link;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        // Clear drops whatever the base call enabled, so only the flags below stay on. DragSource
        // feeds OnRowsDragStart.
        options.Clear();
        options.FilterRows = true;
        options.MultiSelect = true;
        options.DragSource = true;
        options.DragTarget = true;
        options.SelectColumns = true;
    }

    /// <summary>
    /// A tag is kept when its AppliesTo type is unknown or viewable and a distribution row links it
    /// to the current employee. This runs one extra query per tag, so five tags cost six queries.
    /// </summary>
    public static List<DataEntryTag> GetVisibleTagList()
    {
        var rawTags = new Client<DataEntryTag>().Query().ToObjects<DataEntryTag>().ToList();
        var list = new List<DataEntryTag>();

        foreach (var tag in rawTags)
        {
            var type = CoreUtils.GetEntityOrNull(tag.AppliesTo);
            if (type != null && !Security.CanView(type))
                continue;

            // Only the existence of a row matters, so just the ID column is requested.
            var result = new Client<DataEntryTagDistributionEmployee>().Query(
                Filter<DataEntryTagDistributionEmployee>.Where(x => x.Tag.ID).IsEqualTo(tag.ID).And(x => x.Employee.ID).IsEqualTo(App.EmployeeID),
                Columns.None<DataEntryTagDistributionEmployee>().Add(x => x.ID));
            if (result.Rows.Any())
                list.Add(tag);
        }
        return list;
    }
    
    private List<DataEntryTag> GetVisibleTags()
    {
        if (_tags == null)
            _tags = GetVisibleTagList();
            
        return _tags;
    }

    /// <summary>
    /// Returns the tag shared by the selection, or Guid.Empty when tags differ or nothing is
    /// selected. A leading untagged row is skipped over: (Empty, A) gives A, but (A, Empty) gives
    /// Empty.
    /// </summary>
    private Guid GetSelectedTagID()
    {
        var tagid = Guid.Empty;

        foreach (var row in SelectedRows)
        {
            var document = row.Get<DataEntryDocument, Guid>(x => x.Tag.ID, true);
            if (tagid == Guid.Empty)
            {
                tagid = document;
            }
            else if (document != tagid)
            {
                return Guid.Empty;
            }
        }
        return tagid;
    }

    /// <summary>
    /// This is a lazy iterator, so the file query runs when enumeration begins. Selected records
    /// whose Document is not found are skipped without notice. Each file is rendered to a PDF and
    /// split into pages.
    /// </summary>
    private IEnumerable<Tuple<DataEntryDocument, List<DataEntryReGroupWindow.Page>>> ExplodeDocuments()
    {
        var docs = SelectedRows.ToArray<DataEntryDocument>();
        var docids = docs.Select(r => r.Document.ID).ToArray();

        var docfiles = new Client<Document>().Query(
            Filter<Document>.Where(x => x.ID).InList(docids),
            Columns.None<Document>()
                .Add(x => x.ID)
                .Add(x => x.Data)
                .Add(x => x.FileName))
            .ToObjects<Document>().ToDictionary(x => x.ID, x => x);

        foreach (var record in docs)
        {
            if (docfiles.TryGetValue(record.Document.ID, out Document document))
            {
                var stream = new MemoryStream(document.Data);
                var pdfdoc = DataEntryReGroupWindow.RenderToPDF(document.FileName, stream);
                var pagelist = DataEntryReGroupWindow.SplitIntoPages(document.FileName, pdfdoc).ToList();

                yield return new Tuple<DataEntryDocument, List<DataEntryReGroupWindow.Page>>(record, pagelist);
            }
        }
    }

    /// <summary>
    /// A one-page file keeps its name. A multi-page one becomes one file per page, for example
    /// "scan.pdf" with 3 pages gives "scan - 1.pdf", "scan - 2.pdf" and "scan - 3.pdf". Every piece
    /// keeps the original record's tag.
    /// </summary>
    public void DoExplodeAll()
    {
        var items = ExplodeDocuments();
        var groups = new List<DocumentGroup>();
        foreach (var (record, pagelist) in items)
        {
            if (pagelist.Count == 1)
            {
                groups.Add(new DocumentGroup(record.Document.FileName, pagelist, record.Tag.ID));
            }
            else
            {
                var extension = System.IO.Path.GetExtension(record.Document.FileName) ?? "";
                var oldname = System.IO.Path.GetFileNameWithoutExtension(record.Document.FileName);

                foreach (var (i, page) in pagelist.WithIndex())
                {
                    var newname = $"{oldname} - {i + 1}{extension}";

                    groups.Add(new DocumentGroup(newname, new List<DataEntryReGroupWindow.Page>() { page }, record.Tag.ID));
                }
            }
        }
        
        SavePageGroups(groups);
        // The originals are deleted only after the new groups have been passed to SavePageGroups.
        DeleteItems(SelectedRows);
        Refresh();
    }

    /// <summary>
    /// Pools the pages of every selected file into one regroup window. The default filename is the
    /// last file enumerated, and the tag is the shared selection tag or Guid.Empty. Originals are
    /// deleted only if the window is confirmed.
    /// </summary>
    public void DoExplode()
    {
        var tag = GetSelectedTagID();

        var items = ExplodeDocuments();
        var filename = "";
        var pagelist = new List<DataEntryReGroupWindow.Page>();

        foreach (var (record, pgs) in items)
        {
            filename = record.Document.FileName;
            pagelist.AddRange(pgs);
        }
        
        if (ShowDocumentWindow(pagelist, filename, tag))
        {
            DeleteItems(SelectedRows);
            Refresh();
        }
    }

    /// <summary>
    /// Records are archived rather than deleted: setting Archived takes them out of Reload's
    /// MinValue filter. Cache, extraction result and unread flag are cleared by Document ID.
    /// </summary>
    public void DoRemove()
    {
        var records = SelectedRows.Select(x => x.ToObject<DataEntryDocument>()).ToArray();
        foreach (var record in records)
        {
            record.Archived = DateTime.Now;
            DataEntryCache.Cache.Remove(record.Document.ID);
            _extractionResults.Remove(record.Document.ID);
            _unreadDetailIds.Remove(record.Document.ID);
        }
        new Client<DataEntryDocument>().Save(records, "Removed from Data Entry Panel");
        Refresh();
    }

    public void RemoveExtractionResult(Guid documentId)
    {
        _extractionResults.Remove(documentId);
        _unreadDetailIds.Remove(documentId);
    }

    /// <summary>
    /// Any record whose tag changes also loses its entity link. Records already on the target tag
    /// are left as they are and are not saved.
    /// </summary>
    public void DoChangeTags(Guid tagid)
    {
        var records = SelectedRows.Select(x => x.ToObject<DataEntryDocument>()).ToArray();
        foreach (var record in records)
        {
            if (record.Tag.ID != tagid)
            {
                record.Tag.ID = tagid;
                record.EntityID = Guid.Empty;
            }
        }
        new Client<DataEntryDocument>().Save(records.Where(x => x.IsChanged()), "Updated Tags on Data Entry Panel");
        Refresh();
    }

    /// <summary>
    /// string.Equals handles a null note on either side. Only records whose note actually changed
    /// are saved.
    /// </summary>
    public void DoChangeNote(string note)
    {
        var records = SelectedRows.ToObjects<DataEntryDocument>().ToArray();
        foreach (var record in records)
        {
            if (!string.Equals(record.Note, note))
            {
                record.Note = note;
            }
        }
        Client.Save(records.Where(x => x.IsChanged()), "Updated Note on Data Entry Panel");
        Refresh();
    }

    /// <summary>
    /// The drag payload is a one-column table of Document IDs declared as Document type, so drop
    /// targets receive the underlying files rather than data entry records.
    /// </summary>
    protected override DragDropEffects OnRowsDragStart(CoreRow[] rows)
    {
        var dt = new CoreTable();
        dt.Columns.Add(new CoreColumn { ColumnName = "ID", DataType = typeof(Guid) });

        foreach (var selected in rows)
        {
            var row = dt.NewRow();
            row.Set<Document, Guid>(x => x.ID, selected.Get<DataEntryDocument, Guid>(x => x.Document.ID, true));
            dt.Rows.Add(row);
        }
        return DragTable(typeof(Document), dt);
    }

    /// <summary>
    /// Saves synchronously, then queues Refresh on the Dispatcher rather than calling it directly.
    /// Callers such as the SavePageGroups progress callback therefore do not touch the grid inline.
    /// </summary>
    public void UploadDocument(string filename, byte[] data, Guid tagID)
    {
        SaveDocumentEntities(filename, data, tagID, null);
        Dispatcher.BeginInvoke(() =>
        {
            Refresh();
        });
    }

    /// <summary>
    /// Contains no await, so it runs to completion synchronously apart from the queued Refresh.
    /// </summary>
    public async Task UploadDocumentAsync(string filename, byte[] data, Guid tagID, CancellationToken ct = default)
    {
        Progress.SetMessage("Saving...");
        SaveDocumentEntities(filename, data, tagID, null);
        Dispatcher.BeginInvoke(() =>
        {
            Refresh();
        });
    }

    /// <summary>
    /// Rows are processed one at a time. Rows with no file or an unsupported file type are skipped.
    /// If extraction or enrichment throws partway through, results already stored stay in memory
    /// but no tag changes are saved, because they are saved together at the end.
    /// </summary>
    public async Task ExtractAndEnrichAsync(CoreRow[] rows, CancellationToken ct = default)
    {
        var existingTags = LoadTaxCodes();
        var taxCodeContext = LlmDocumentExtractor.BuildTaxCodeContext(existingTags);
        var extractor = LlmDocumentExtractor.Create();
        var docids = rows.Select(r => r.Get<DataEntryDocument, Guid>(x => x.Document.ID, true)).ToArray();

        var docfiles = new Client<Document>().Query(
            Filter<Document>.Where(x => x.ID).InList(docids),
            Columns.None<Document>()
                .Add(x => x.ID)
                .Add(x => x.Data)
                .Add(x => x.FileName))
            .ToObjects<Document>().ToDictionary(x => x.ID, x => x);

        var dataEntryUpdates = new List<DataEntryDocument>();

        foreach (var row in rows)
        {
            var documentId = row.Get<DataEntryDocument, Guid>(x => x.Document.ID, true);
            var currentTagId = row.Get<DataEntryDocument, Guid>(x => x.Tag.ID, true);

            if (!docfiles.TryGetValue(documentId, out var document))
                continue;
            if (!LlmDocumentExtractor.IsExtractionSupported(document.FileName))
                continue;

            Progress.SetMessage($"AI Processing '{document.FileName}'...");

            var extractionResult = await extractor.ExtractAsync(document.Data, document.FileName, ct, taxCodeContext);

            // Example: the extractor returns a type that resolves to tag X while the row has tag
            // Y. The handler is chosen against X, the document is flagged unread, and the record
            // is retagged to X. If no tag resolves, the handler is chosen against Y and the result
            // is stored without an unread flag or a retag.
            var resolvedTagId = ResolveTagID(extractionResult.Type);
            var handler = ResolveHandler(extractionResult.Type, resolvedTagId != Guid.Empty ? resolvedTagId : currentTagId);

            if (handler is not null)
                await handler.EnrichAsync(extractionResult, ct);

            _extractionResults[documentId] = extractionResult;

            if (resolvedTagId != Guid.Empty)
            {
                _unreadDetailIds.Add(documentId);

                if (resolvedTagId != currentTagId)
                {
                    var record = row.ToObject<DataEntryDocument>();
                    record.Tag.ID = resolvedTagId;
                    dataEntryUpdates.Add(record);
                }
            }
        }

        if (dataEntryUpdates.Count > 0)
        {
            new Client<DataEntryDocument>().Save(dataEntryUpdates, "Tag updated by AI Read");
        }
    }

    /// <summary>
    /// The Document must be saved first so that its ID exists for the data entry record to
    /// reference. A thumbnail is made only for a case-insensitive ".pdf" extension. Callers in this
    /// class pass a null extractionResult.
    /// </summary>
    private void SaveDocumentEntities(string filename, byte[] data, Guid tagID, DocumentExtractionResult extractionResult)
    {
        var document = new Document
        {
            FileName = filename,
            CRC = CoreUtils.CalculateCRC(data),
            TimeStamp = DateTime.Now,
            Data = data
        };
        Client.Save(document, "");

        var record = new DataEntryDocument();
        record.Document.ID = document.ID;
        record.Tag.ID = tagID;
        record.Employee.ID = App.EmployeeID;

        if (string.Equals(Path.GetExtension(filename), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            record.Thumbnail = ImageUtils.GetPDFThumbnail(data, 256, 256);
        }
        Client.Save(record, "");
        DataEntryCache.Cache.Add(new DocumentCachedDocument(document));

        if (extractionResult is not null)
        {
            _extractionResults[document.ID] = extractionResult;
            if (tagID != Guid.Empty)
            {
                _unreadDetailIds.Add(document.ID);
            }
        }
    }

    public DocumentExtractionResult GetDocumentExtractionResult(Guid documentId)
    {
        // Returns null when the document has not been extracted, or when its result was removed.
        return _extractionResults.TryGetValue(documentId, out var result) ? result : null;
    }

    /// <summary>
    /// A null filter loads every tax code. They become the context string passed to the extractor.
    /// </summary>
    private static IEnumerable<TaxCodeInfo> LoadTaxCodes()
    {
        var result = new Client<TaxCode>().Query(
            null,
            Columns.None<TaxCode>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description)
                .Add(x => x.Rate));
        return result.Rows.Select(r => new TaxCodeInfo(
            r.Get<TaxCode, Guid>(x => x.ID, true),
            r.Get<TaxCode, string>(x => x.Code, true),
            r.Get<TaxCode, string>(x => x.Description, true),
            r.Get<TaxCode, double>(x => x.Rate, true)));
    }

    /// <summary>
    /// The first handler of this type that can match one of the visible tags decides the tag.
    /// Guid.Empty means no match.
    /// </summary>
    private Guid ResolveTagID(string type)
    {
        foreach (var handler in _handlers.Where(h => h.ExtractionType == type))
        {
            var tag = handler.ResolveTag(GetVisibleTags());
            if (tag is not null)
            {
                return tag.ID;
            }
        }
        return Guid.Empty;
    }

    /// <summary>
    /// A single candidate is returned without checking tags. With several, the one whose resolved
    /// tag equals tagId wins, otherwise the first. With none, the result is null and enrichment is
    /// skipped.
    /// </summary>
    private DataEntryDocumentHandler ResolveHandler(string type, Guid tagId)
    {
        var candidates = _handlers.Where(h => h.ExtractionType == type).ToList();

        if (candidates.Count == 1)
            return candidates[0];

        return candidates.FirstOrDefault(h =>
        {
            var resolved = h.ResolveTag(GetVisibleTags());
            return resolved is not null && resolved.ID == tagId;
        }) ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// Pages are imported in group order, each from its own source PDF at its own page index.
    /// </summary>
    private static Syncfusion.Pdf.PdfDocumentBase CombinePages(IEnumerable<DataEntryReGroupWindow.Page> pages)
    {
        var doc = new PdfDocument();

        foreach (var page in pages)
        {
            doc.ImportPage(page.Pdf, page.PageIndex);
        }
        return doc;
    }

    /// <summary>
    /// Each group is combined, saved to bytes and uploaded inside one modal progress display, with
    /// one queued Refresh per upload.
    /// </summary>
    private void SavePageGroups(IEnumerable<DocumentGroup> groups)
    {
        Progress.ShowModal("Uploading Files", progress =>
        {
            foreach (var newrecord in groups)
            {
                progress.Report($"Uploading '{newrecord.FileName}'");

                var doc = CombinePages(newrecord.Pages);

                byte[] data = [];

                using (var ms = new MemoryStream())
                {
                    doc.Save(ms);
                    data = ms.ToArray();
                }

                UploadDocument(newrecord.FileName, data, newrecord.TagID);
            }
        });
    }

    /// <summary>
    /// Returns true only when the dialog is confirmed, and by then the chosen groups have already
    /// been saved.
    /// </summary>
    public bool ShowDocumentWindow(List<DataEntryReGroupWindow.Page> pages, string filename, Guid tagID)
    {
        var window = new DataEntryReGroupWindow(pages, filename, tagID);

        if (window.ShowDialog() is true)
        {
            SavePageGroups(window.Groups);
            return true;
        }

        return false;

    }
    /// <summary>
    /// Only filename and tag are generated as columns. Other fields are hidden or reachable through
    /// column selection.
    /// </summary>
    public override DynamicGridColumns GenerateColumns()
    {
        var result = new DynamicGridColumns();

        result.Add<DataEntryDocument>(x => x.Document.FileName, 0, "Filename", "", Alignment.MiddleLeft);
        result.Add<DataEntryDocument>(x => x.Tag.Name, 100, "Tag", "", Alignment.MiddleLeft);

        return result;

    }

    /// <summary>
    /// The non-archived and visible-tag filters are added to the caller's criteria, so user filters
    /// can narrow the list but never widen it. The constructor builds the same rule, so the two
    /// should change together.
    /// </summary>
    protected override void Reload(Filters<DataEntryDocument> criteria, Columns<DataEntryDocument> columns, ref SortOrder<DataEntryDocument> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        criteria.Add(Filter<DataEntryDocument>.Where(x => x.Archived).IsEqualTo(DateTime.MinValue));

        var visibleTags = GetVisibleTags().Select(x => x.ID);
        var filter = Filter<DataEntryDocument>.Where(x => x.Tag.ID).InList(visibleTags.ToArray());
        if (Security.IsAllowed<CanSetupDataEntryTags>())
        {
            _ = filter.Or(x => x.Tag.ID).IsEqualTo(Guid.Empty);
        }

        criteria.Add(filter);
        base.Reload(criteria, columns, ref sort, token, action);
    }
}
