using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.Logikal;

/// <summary>
/// The Logikal rows are the shared Quaravel rows, so a Logikal BOM's lists can be handed to the
/// mapping window as they are.
/// </summary>
public interface ILogikalBOMItem : IQuaravelBOMItem
{
}

public interface ILogikalDiscount : IQuaravelDiscount
{
}

public interface ILogikalGroup : IQuaravelGroup
{
}

public interface ILogikalStyle : IQuaravelStyle
{
}

public interface ILogikalSupplier : IQuaravelSupplier
{
}

public interface ILogikalProfile : IQuaravelProfile, ILogikalBOMItem
{
}

public interface ILogikalGasket : IQuaravelGasket, ILogikalBOMItem
{
}

public interface ILogikalComponent : IQuaravelComponent, ILogikalBOMItem
{
}

public interface ILogikalGlass : IQuaravelGlass, ILogikalBOMItem
{
}

public interface ILogikalLabour : IQuaravelLabour, ILogikalBOMItem
{
}
