namespace ObmeLor.Integration.Logikal;

/// <summary>
/// A phase of a project, as LogikalPhasesResponse returns it.
/// </summary>
public interface ILogikalPhase
{
}
