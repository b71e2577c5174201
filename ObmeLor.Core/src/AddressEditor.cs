namespace ObmeLor.Core;

public class AddressEditor : BaseEditor
{
    /// <summary>
    /// Determines whether the 'Google Maps' button appears for this editor 
    /// </summary>
    public bool ShowMapButton { get; set; }

    /// <summary>
    /// The map button flag is the only state this editor adds.
    /// </summary>
    public AddressEditor(bool showMapButton)
    {
        ShowMapButton = showMapButton;
    }

    protected override BaseEditor DoClone()
    {
        return new AddressEditor(ShowMapButton);
    }
}
