using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PrivaTor.Panels.DataEntry.AI;
using PrivaTor.Panels.DataEntry.Handlers;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// The Data Entry screen of the ribbon: hosts the DataEntryList (documents waiting to be
    /// entered, with their previews, and the history of archived ones). "Enter Document" opens the
    /// editor of the record the selected document's tag applies to (the linked one, the one its AI
    /// extraction points at, or a new one pre-filled from the extraction, with the extracted lines),
    /// then links the document to that record and archives it.
    /// </summary>
    public class DataEntryPanel : UserControl, IPanel<DataEntryDocument>
    {
        private readonly DataEntryList _list = new();
        private readonly List<DataEntryDocumentHandler> _handlers = DataEntryDocumentHandler.CreateAll();
        private string _appliesTo = "";
        private Guid _entityID = Guid.Empty;
        private bool _allowProcess;

        public DataEntryPanel()
        {
            Content = _list;
            _list.SelectionChanged += (appliesTo, entityID, allowprocess) =>
            {
                _appliesTo = appliesTo;
                _entityID = entityID;
                _allowProcess = allowprocess;
            };
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public string SectionName => "Data Entry";

        public DataModel DataModel(Selection selection) => new AutoDataModel<DataEntryDocument>(null);

        public void CreateToolbarButtons(IPanelHost host)
        {
            host.CreatePanelAction(new PanelAction("Enter Document", Lucide.keyboard, _ => EnterDocument()));
        }

        public Dictionary<string, object[]> Selected() => new();

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Setup() => _list.Setup();

        public void Refresh() => _list.Refresh();

        public void Shutdown(CancelEventArgs cancel) => _list.Shutdown(cancel);

        private void EnterDocument()
        {
            var row = _list._dataEntryGrid.SelectedRows.FirstOrDefault();
            var type = CoreUtils.GetEntityOrNull(_appliesTo);
            if (row is null || !_allowProcess || type is null)
            {
                MessageWindow.ShowMessage("Select one open document whose tag names the record to enter.", "Enter Document");
                return;
            }
            var document = row.ToObject<DataEntryDocument>();
            var extraction = _list._dataEntryGrid.GetDocumentExtractionResult(document.Document.ID);
            var handler = extraction is null ? null : _handlers.FirstOrDefault(x => x.ExtractionType == extraction.Type);
            var entered = (Guid?)GetType().GetMethod(nameof(Enter), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(type).Invoke(this, [extraction, handler]);
            if (entered is not { } entityID)
                return;

            document.EntityID = entityID;
            document.Archived = DateTime.Now;
            new Client<DataEntryDocument>().Save(document, "Entered from Data Entry Screen");
            _list.MarkDetailRead(document.Document.ID);
            _list.RemoveExtractionResult(document.Document.ID);
            _list.Refresh();
        }

        /// <summary>Edits the record of type T; returns its ID once saved, or null when cancelled.</summary>
        private Guid? Enter<T>(DocumentExtractionResult? extraction, DataEntryDocumentHandler? handler)
            where T : Entity, IRemotable, IPersistent, new()
        {
            var grid = (DynamicDataGrid<T>)DynamicGridUtils.CreateDynamicGrid<T>(typeof(DynamicDataGrid<>));
            var id = _entityID != Guid.Empty ? _entityID : extraction is null ? null : handler?.ResolveEntityId(extraction);
            var entity = id is { } existing
                ? Client.Query(Filter<T>.Where(x => x.ID).IsEqualTo(existing), grid.LoadEditorColumns()).ToObjects<T>().FirstOrDefault()
                : null;
            if (entity is null)
            {
                entity = grid.CreateItem();
                if (extraction is not null)
                    handler?.PreFill(entity, extraction);
            }
            if (extraction is not null && handler is not null)
            {
                var hooked = false;
                grid.OnCustomiseEditor += (form, items, column, editor) =>
                {
                    if (hooked)
                        return;
                    hooked = true;
                    form.OnAfterLoad += loaded => handler.OnAfterLoad(extraction, loaded);
                };
            }
            Func<Type, CoreTable>? pageData = extraction is null || handler is null
                ? null
                : type => type == handler.ChildEntityType ? handler.Build(extraction)! : null!;
            return grid.EditItems(new[] { entity }, pageData) ? entity.ID : null;
        }
    }
}
