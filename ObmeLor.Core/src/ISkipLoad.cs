namespace ObmeLor.Core;

/// <summary>
/// Marks an entity type that data models do not load automatically as a child or lookup table.
/// </summary>
public interface ISkipLoad
{
}
