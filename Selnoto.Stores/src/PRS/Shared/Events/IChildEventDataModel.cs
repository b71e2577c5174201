namespace PRS.Shared.Events
{
    /// <summary>
    /// A data model nested in another, with Parent giving the enclosing model.
    /// </summary>
    public interface IChildEventDataModel : IEventDataModel
    {
        IEventDataModel Parent { get; }
    }
}
