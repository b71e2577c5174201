namespace ObmeLor.Core;

/// <summary>
/// Exposes the typed Parent also as the plain IEntityLink needed by ICoreDigitalFormInstance.
/// </summary>
public interface IDigitalFormInstance<TEntityLink> : IDigitalFormInstance, ICoreDigitalFormInstance where TEntityLink : IEntityLink
{
    public TEntityLink Parent { get; }

    IEntityLink ICoreDigitalFormInstance.Parent => Parent;
}

/// <summary>
/// A filled-in form, whatever type of entity owns it.
/// </summary>
public interface IDigitalFormInstance : ICoreDigitalFormInstance
{
}
