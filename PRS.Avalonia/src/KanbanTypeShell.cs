/*
 * Read-only shell for a kanban type, with a code and a description.
 */
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class KanbanTypeShell : Shell<KanbanTypeModel, KanbanType>
{
    /// <summary>
    /// The code is read as an int and formatted as text; for example, 7 becomes "7".
    /// </summary>
    public string Code => $"{Get<int>()}";
    public string Description => Get<string>();

    protected override void ConfigureColumns(ShellColumns<KanbanTypeModel, KanbanType> columns)
    {
        columns
            .Map( () => Code, x => x.Code)
            .Map( () => Description, x => x.Description);
    }
}
