/*
 * Defines a link to a GPSTrackerLocationType entity that holds its ID, Code and Description, each
 * read and written through the base GetValue and SetValue helpers with its own private backing
 * field.
 */
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes;

public class GPSTrackerLocationTypeLink : EntityLink<GPSTrackerLocationType>
{
    private Guid myID;
    private string? myCode;
    private string? myDescription;

    [CodePopupEditor(typeof(GPSTrackerLocationType), CanAdd = true)]
    public override Guid ID
    {
        get => GetValue(ref myID);
        set => SetValue(ref myID, value);
    }

    [CodeEditor(Visible = Visible.Default)]
    public string? Code
    {
        get => GetValue(ref myCode);
        set => SetValue(ref myCode, value);
    }

    /// <summary>
    /// Description is marked hidden, while Code is visible by default.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden)]
    public string? Description
    {
        get => GetValue(ref myDescription);
        set => SetValue(ref myDescription, value);
    }
}
