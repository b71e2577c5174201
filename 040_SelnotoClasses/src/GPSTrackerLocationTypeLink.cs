using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes;

/// <summary>
/// Link to a location type, holding copies of its Code and Description beside the ID. The popup
/// picks by code and may create a new type in place.
/// </summary>
public class GPSTrackerLocationTypeLink : EntityLink<GPSTrackerLocationType>
{
    private Guid myID;
    private string? myCode;
    private string? myDescription;

    [CodePopupEditor(typeof(GPSTrackerLocationType), CanAdd = true)]
    public override Guid ID
    {
        get => GetValue(ref myID, x => x.ID);
        set => SetValue(ref myID, value, x => x.ID);
    }

    [CodeEditor(Visible = Visible.Default)]
    public string? Code
    {
        get => GetValue(ref myCode, x => x.Code);
        set => SetValue(ref myCode, value, x => x.Code);
    }

    /// <summary>
    /// Description is carried on the link but kept out of the editor.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden)]
    public string? Description
    {
        get => GetValue(ref myDescription, x => x.Description);
        set => SetValue(ref myDescription, value, x => x.Description);
    }
}
