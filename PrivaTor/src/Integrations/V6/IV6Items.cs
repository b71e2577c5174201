using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.V6;

/// <summary>
/// The V6 rows are the shared Quaravel rows, as the Logikal ones are, so a V6 BOM's lists can be
/// handed to the mapping window as they are.
/// </summary>
public interface IV6Style : IQuaravelStyle
{
}

public interface IV6Supplier : IQuaravelSupplier
{
}

public interface IV6Profile : IQuaravelProfile
{
}
