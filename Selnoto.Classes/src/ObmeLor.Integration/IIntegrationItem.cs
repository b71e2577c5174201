namespace ObmeLor.Integration;

/// <summary>
/// An item read from an outside design package, matched to PRS records by its code.
/// </summary>
public interface IIntegrationItem
{
    string Code { get; }
    string Description { get; }
}

public interface IIntegrationBOMItem : IIntegrationItem
{
}

public interface IIntegrationBOM
{
}

public interface IIntegrationProject
{
}
