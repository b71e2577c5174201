namespace ObmeLor.Core;

/// <summary>
/// An object stored inside its parent's record rather than in a table of its own.
/// </summary>
public interface IEnclosedEntity : ISubObject
{
}
