namespace ObmeLor.Wpf;

/// <summary>
/// A panel whose main records are of type T.
/// </summary>
public interface IPanel<T> : IBasePanel
{
}

/// <summary>
/// An entry of a panel's action list: an action or a separator.
/// </summary>
public interface IPanelActionItem
{
}
