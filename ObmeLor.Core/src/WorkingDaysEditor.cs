/*
 * Working-days editor with no settings of its own; each clone is a new instance.
 */
namespace ObmeLor.Core;

public class WorkingDaysEditor : BaseEditor
{
    protected override BaseEditor DoClone() => new WorkingDaysEditor();
}
