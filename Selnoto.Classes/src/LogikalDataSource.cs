/*
 * Enumerates Logikal project kinds and update policies; Solo aliases Project, Ignore aliases None,
 * Enforce aliases AlwaysUpdate.
 */
namespace Selnoto.Classes
{
    public enum LogikalProjectType
    {
        None,
        Quote, 
        Project,
        Solo = Project
    }

    public enum LogikalUpdateType
    {
        None, NewOnly, AlwaysUpdate,
        Ignore = None, Enforce = AlwaysUpdate
    }
}
