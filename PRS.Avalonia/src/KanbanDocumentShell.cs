/*
 * Document shell for kanban documents, inheriting everything from EntityDocumentShell via
 * KanbanLink.
 */
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class KanbanDocumentShell : EntityDocumentShell<KanbanDocumentModel, Kanban, KanbanLink, KanbanDocument>
{
}
