using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    /// <summary>
    /// Marks the settings class of a dashboard widget.
    /// </summary>
    public interface IDashboardProperties : IConfigurationSettings
    {
    }

    /// <summary>
    /// Marks a dashboard element, so the utility dashboard finds every widget by reflection.
    /// </summary>
    public interface IDashboardElement
    {
    }

    /// <summary>
    /// A widget that belongs to the dashboard group <typeparamref name="TGroup"/>.
    /// </summary>
    public interface IDashboardWidget<TGroup, TProperties> : IDashboardWidget<TProperties>
        where TGroup : DashboardWidgetGroup
        where TProperties : IConfigurationSettings, IDashboardProperties
    {
    }

    /// <summary>
    /// A widget shown only to users allowed the security token <typeparamref name="TSecurity"/>.
    /// </summary>
    public interface IRequiresSecurity<TSecurity> where TSecurity : ISecurityDescriptor, new()
    {
    }

    /// <summary>
    /// A widget shown only to users who can view <typeparamref name="TEntity"/>.
    /// </summary>
    public interface IRequiresCanView<TEntity> : IRequiresSecurity<CanView<TEntity>>
    {
    }
}
