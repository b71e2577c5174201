namespace ObmeLor.Core;

/// <summary>
/// A list that packs and unpacks its items as one value.
/// </summary>
public interface IPackableList : IPackable
{
}
