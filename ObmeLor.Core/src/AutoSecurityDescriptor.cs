/*
 * Builds permission descriptors automatically from an action object and an entity type, so one
 * generic class can describe view, edit, delete and similar rights for any entity. A subclass
 * supplies the entity through TEntity and picks the action through TAction; the action gives the
 * code's prefix and postfix, the action kind and the default value. The category, code, license
 * caption and description are all derived by reflection on the entity and on the descriptor class.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ObmeLor.Core;

public abstract class AutoSecurityDescriptor<TAction> : IAutoSecurityDescriptor
    where TAction : IAutoSecurityAction, new()
{
    /// <summary>
    /// One action instance per descriptor, created through the new() constraint; every property
    /// that depends on the action reads this same instance.
    /// </summary>
    private TAction _action { get; set; } = new TAction();

    public AutoSecurityDescriptorActionType ActionType => _action.Type;

    Type IAutoSecurityDescriptor.EntityType => TEntity;

    protected abstract Type TEntity { get; }
    public virtual bool Visible => true;

    /// <summary>
    /// Takes the last dot-separated segment of EntityName(), passes it through SplitCamelCase, then
    /// pluralizes it with Humanizer.
    /// </summary>
    public string Category => Humanizer.InflectorExtensions.Pluralize(
        TEntity
            .EntityName()
            .Split('.')
            .Last()
            .SplitCamelCase());

    public string Type => GetLicenseCaption();
    public virtual string Code => GetCode();
    public virtual string Description
    {
        get
        {
            // A Caption attribute on the concrete descriptor class wins; without one, the
            // generated code is split on camel case instead.
            var caption = GetType().GetCaption(false);
            if (!string.IsNullOrWhiteSpace(caption))
                return caption;
            return GetCode().SplitCamelCase();
        }
    }

    /// <summary>
    /// The default comes from the action's rule applied to the entity type, not from any stored
    /// setting.
    /// </summary>
    public virtual bool Value => _action.GetValue(TEntity);

    public virtual bool HasScope(SecurityDescriptorScope scope) => true;

    /// <summary>
    /// Uses the type argument of the first ILicense&lt;&gt; interface the entity implements;
    /// entities without one fall under CoreLicense.
    /// </summary>
    private string GetLicenseCaption()
    {
        var implementsILicenseT = TEntity
            .GetInterfaces()
            .FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ILicense<>))
            ?.GenericTypeArguments
            .FirstOrDefault();

        if (implementsILicenseT != null)
        {
            return implementsILicenseT.GetCaption(true);
        }
        return typeof(CoreLicense).GetCaption(true);
    }

    /// <summary>
    /// With an empty postfix the entity segment is pluralized (prefix "Edit" on "Ns.Customer" gives
    /// "CanEditCustomers"); otherwise the postfix is pluralized instead (prefix "Manage", postfix
    /// "Issue" gives "CanManageCustomerIssues").
    /// </summary>
    private string GetCode()
    {
        return $"Can{_action.Prefix}{(string.IsNullOrWhiteSpace(_action.Postfix)
            ? Humanizer.InflectorExtensions.Pluralize(TEntity.EntityName().Split('.').Last())
            : TEntity.EntityName().Split('.').Last())}{(string.IsNullOrWhiteSpace(_action.Postfix)
            ? ""
            : Humanizer.InflectorExtensions.Pluralize(_action.Postfix))}";
    }
}
