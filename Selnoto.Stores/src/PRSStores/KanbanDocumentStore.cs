/*
 * Document store for kanbans; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores;

public class KanbanDocumentStore: EntityDocumentStore<KanbanDocument, Kanban, KanbanLink>
{

}
