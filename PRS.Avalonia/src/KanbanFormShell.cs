/*
 * Digital form instance shell linking kanban forms to their kanban.
 */
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class KanbanFormShell : DigitalFormInstanceShell<KanbanFormModel, Kanban, KanbanLink, KanbanForm>
{
}
