namespace ObmeLor.Core;

/// <summary>
/// Marks an entity type whose records may be imported from files.
/// </summary>
public interface IImportable
{
}

/// <summary>
/// Marks an entity type whose records may be exported to files.
/// </summary>
public interface IExportable
{
}

/// <summary>
/// Marks an entity type whose duplicate records may be merged into one.
/// </summary>
public interface IMergeable
{
}

/// <summary>
/// Marks an entity type that is served only over a secure connection.
/// </summary>
public interface ISecure
{
}

/// <summary>
/// Marks a type that holds a script run on the desktop.
/// </summary>
public interface IHasDesktopScript
{
}
