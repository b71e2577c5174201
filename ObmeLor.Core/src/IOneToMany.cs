namespace ObmeLor.Core;

/// <summary>
/// Marks an entity as a child of TOne, so screens of TOne can list it.
/// </summary>
public interface IOneToMany<TOne>
{
}

/// <summary>
/// Marks an entity that joins TLeft and TRight records.
/// </summary>
public interface IManyToMany<TLeft, TRight>
{
}
