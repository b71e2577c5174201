/*
 * Defines the base class for handlers that each deal with one kind of extracted document.
 * Subclasses must provide the extraction type, the child entity type and how a CoreTable is built
 * from an extraction. The other hooks default to no-ops or null, so a subclass overrides only the
 * steps it needs. CreateAll finds every subclass among CoreUtils.Entities and creates one instance
 * of each.
 */
using System.Threading;
using System.Threading.Tasks;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PrivaTor.Panels.DataEntry.AI;

namespace PrivaTor.Panels.DataEntry.Handlers;

public abstract class DataEntryDocumentHandler
{
    public abstract string ExtractionType { get; }
    public abstract Type ChildEntityType { get; }

    public abstract CoreTable Build(DocumentExtractionResult extraction);

    public virtual Task EnrichAsync(DocumentExtractionResult extraction, CancellationToken ct) => Task.CompletedTask;
    
    public virtual void OnAfterLoad(DocumentExtractionResult extraction, IDynamicEditorForm editor) { }
    
    /// <summary>
    /// Returning null means this handler chooses no tag from those offered.
    /// </summary>
    public virtual DataEntryTag? ResolveTag(IEnumerable<DataEntryTag> tags) => null;
    
    /// <summary>
    /// Returning null means no existing entity is picked from the extraction.
    /// </summary>
    public virtual Guid? ResolveEntityId(DocumentExtractionResult extraction) => null;
    
    public virtual void PreFill(Entity entity, DocumentExtractionResult extraction) { }
    
    public static List<DataEntryDocumentHandler> CreateAll()
    {
        // Activator.CreateInstance calls a parameterless constructor, so each subclass found here
        // needs one or this call throws.
        return CoreUtils.Entities
            .Where(t => t.IsSubclassOf(typeof(DataEntryDocumentHandler)))
            .Select(t => (DataEntryDocumentHandler)Activator.CreateInstance(t)!)
            .ToList();
    }
    
}
