namespace ObmeLor.Core;

/// <summary>
/// Any entry of a CoreMenu: an item, a header or a separator.
/// </summary>
public interface ICoreMenuItem
{
}
