/*
 * Links a Kanban to a Document through IManyToMany. View, edit and delete rights and user tracking
 * are all taken from Kanban.
 */
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Kanban>), CanEdit = typeof(CanEdit<Kanban>), CanDelete = typeof(CanEdit<Kanban>))]
    [UserTracking(typeof(Kanban))]
    public class KanbanDocument : EntityDocument<KanbanLink>, IManyToMany<Kanban, Document>, ILicense<TaskManagementLicense>
    { }
}
