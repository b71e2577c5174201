namespace Selnoto.Classes
{
    public enum ScreenViewType
    {
        Register = 0,
        Combined = 1,
        Details = 2
    }

    /// <summary>
    /// Handlers get only the sender and no new view type.
    /// </summary>
    public delegate void ScreenViewChangedEvent(object sender);
}
